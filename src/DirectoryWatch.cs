/*
 * Groups file system events for one folder and reports them after a quiet period. Every change,
 * deletion or rename in the folder restarts a timer of delay milliseconds. Events for registered
 * names are kept by lower-case name, with the latest replacing earlier ones. When the timer fires,
 * each pending event is removed and raised to the handlers. Registered names carry a count, so
 * several watchers of the same file share one entry.
 */
using System;
using System.IO;
using System.Collections;
using System.Timers;
using System.Threading;
using System.Runtime.CompilerServices;

internal class DirectoryWatch: IDisposable {
	private FileSystemWatcher watcher;
	private System.Timers.Timer timer;
	/// <summary>
	/// Maps a lower-case file name to how many watchers registered it.
	/// </summary>
	private Hashtable watchedFiles; //Lista de arquivos observados
	/// <summary>
	/// Maps a lower-case file name to its most recent event waiting to be reported.
	/// </summary>
	private Hashtable changedFiles; //Lista de arquivos modificados
	private string folderPath;
	private int delay;
	private FileSystemEventHandler changed;

	/// <summary>
	/// Synchronized instance methods lock on this, the same object the Monitor calls use, so
	/// subscribing cannot overlap with dispatch.
	/// </summary>
	[MethodImpl(MethodImplOptions.Synchronized)]
	public void AddChanged(FileSystemEventHandler handler) {
		changed += handler;
	}

	[MethodImpl(MethodImplOptions.Synchronized)]
	public void RemoveChanged(FileSystemEventHandler handler) {
		changed -= handler;
	}

	private DirectoryWatch() {
	}
	
	public DirectoryWatch(string FolderPath, int Delay) {
		//Constructor
		//Delay é o tempo a esperar antes de disparar o evento. Utilizado para evitar chamarmos isto varias vezes.
		folderPath = FolderPath;
		delay = Delay;
		watchedFiles = new Hashtable();
		changedFiles = new Hashtable();
		watcher = new FileSystemWatcher(FolderPath, "*.*");
		watcher.Changed += new FileSystemEventHandler(this.OnWatcherChanged);
		watcher.Deleted += new FileSystemEventHandler(this.OnWatcherChanged);
		watcher.Renamed += new RenamedEventHandler(this.OnWatcherRenamed);
		watcher.EnableRaisingEvents = true;
	}

	public void Acquire(string name) {
		//Adicionar arquivo a lista de arquivos observados.
		
		Monitor.Enter(this);
		try {
			string key = name.ToLower();
			// Acquiring "a.txt" twice stores 2, and two Release calls are then needed before the
			// name is dropped.
			if(!watchedFiles.ContainsKey(key) ) watchedFiles.Add(key, 1); //Se não há nenhum monitor neste arquivo, crie-o
			else{ int count = (int)watchedFiles[key]; watchedFiles[key] = count + 1; } //Senão, ajuste o contador de monitores
		}finally{ Monitor.Exit(this); }
	}
	
	public void Release(string name) {
		//Remover arquivo da lista de arquivos observados
		Monitor.Enter(this);
		try {
			string key = name.ToLower();
			if(watchedFiles.ContainsKey(key)) {
				int count = (int)watchedFiles[key];
				if(count == 1) watchedFiles.Remove(key); else watchedFiles[key] = count - 1; //Remover, se houver apenas um monitor
			}
		}finally{ Monitor.Exit(this); }
	}

	public string FolderPath {
		get {
			//Obter caminho da pasta observada
			return folderPath;
		}
	}
	
	public int WatchedCount {
		get {
			//Verifica se há algum arquivo  observado (para verificar se um FileWatch pode ser liberado)
			return watchedFiles.Count;
		}
	}

	public void Dispose() {
		if(timer != null)timer.Dispose();
		watchedFiles = null;
		changedFiles = null;
		watcher.EnableRaisingEvents = false;
		watcher.Dispose();
		watcher = null;
		System.GC.Collect();
	}

	private void ResetTimer() {
		//Reset timer
		if(timer != null)timer.Dispose();
		timer = new System.Timers.Timer(delay);
		timer.Elapsed += new ElapsedEventHandler(this.OnTimerElapsed);
		// System.Timers.Timer repeats by default, so it keeps firing every delay. Later ticks find
		// nothing pending and do nothing.
		timer.Enabled = true;
		timer.Start();
	}
	
	private void OnWatcherChanged(object sender, FileSystemEventArgs e) {
		//Guarda o evento para dispará-lo depois do atraso
		Monitor.Enter(this);
		try {
			// The timer restarts even for files nobody registered, so any activity in the folder
			// postpones reporting.
			this.ResetTimer(); //Cada ocorrencia reseta o timer
			string key = e.Name.ToLower();
			if(!watchedFiles.ContainsKey(key))return;
			
			// Only the newest event per file is kept, so a burst of saves is reported once.
			if(changedFiles.ContainsKey(key))changedFiles.Remove(key);
			changedFiles.Add(key, e);
		}finally{ Monitor.Exit(this); }
	}
	
	private void OnWatcherRenamed(object sender, RenamedEventArgs e) {
		// A rename is reported as a deletion under the name the file had, and, since
		// RenamedEventArgs derives from FileSystemEventArgs and its Name is the new name, under the
		// name the file ends up with.
		this.OnWatcherChanged(sender, new FileSystemEventArgs(WatcherChangeTypes.Deleted, folderPath, e.OldName));
		this.OnWatcherChanged(sender, (FileSystemEventArgs)e);
	}
	
	private void OnTimerElapsed(object sender, ElapsedEventArgs e) {
		//Evento de tempo disparado
		Monitor.Enter(this);
		try {
			// Keys are copied first because entries are removed while iterating. Handlers run on a
			// timer thread while this object is locked.
			foreach(string key in new ArrayList(changedFiles.Keys)) {
				try {
					
					FileSystemEventArgs args = (FileSystemEventArgs)changedFiles[key];
					changedFiles.Remove(key);
					// A handler that throws is ignored, so the remaining files are still reported.
					if(changed != null)changed(this, args);
					
				}catch(Exception) {}	
			}
		}finally{ Monitor.Exit(this); }
	}
}
