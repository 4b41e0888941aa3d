/*
 * Watches one file by sharing a per-folder DirectoryWatch kept in a static list. The constructor
 * finds or creates the folder's watcher, registers the file name and subscribes. OnWatchChanged
 * then passes on only events whose full path equals this file.
 */
using System;
using System.IO;
using System.Collections;
using System.Runtime.CompilerServices;

[Serializable()]
internal class FileWatch: IDisposable {
	/// <summary>
	/// Shared by all instances, with folders matched case-insensitively through FindWatch.
	/// </summary>
	private static ArrayList watches = new ArrayList();
	private string filePath, directoryPath, fileName;
	private FileSystemEventHandler changed;

	[MethodImpl(MethodImplOptions.Synchronized)]
	public void AddChanged(FileSystemEventHandler handler) {
		this.changed += handler;
	}

	[MethodImpl(MethodImplOptions.Synchronized)]
	public void RemoveChanged(FileSystemEventHandler handler) {
		this.changed -= handler;
	}

	private FileWatch() {
	}
	
	public FileWatch(string FilePath) {
		//Initial
		filePath = FilePath;
		directoryPath = Path.GetDirectoryName(FilePath);
		fileName = Path.GetFileName(FilePath);
		
		//Obter instância de DirectoryWatch
		DirectoryWatch watch = FindWatch(filePath);
		// Each folder gets one watcher, which waits 1500 ms after the last change before
		// reporting.
		if(watch == null) {
			//Não há instância de DirectoryWatch
			watch = new DirectoryWatch(directoryPath, 1500);
			watches.Add(watch);
		}
		
		//Conectar este monitor a seu provedor
		watch.Acquire(fileName);
		watch.AddChanged(new FileSystemEventHandler(this.OnWatchChanged));
	}
	
	public void Dispose() {
		//Disconnect from provider
		DirectoryWatch watch = FindWatch(filePath);
		if(watch != null) {
			// Decrements this file's count. Once the folder watcher has no names left it is
			// dropped from the list, so a later FileWatch for that folder creates a new one.
			watch.Release(fileName);
			watch.RemoveChanged(new FileSystemEventHandler(this.OnWatchChanged));
			
			//Te mato se não há mais ninguém usando o provedor
			if(watch.WatchedCount == 0)watches.Remove(watch);
		}
	}
	
	private static DirectoryWatch FindWatch(string path) {
		//Toma instância de DirectoryWatch
		string directory = Path.GetDirectoryName(path).ToLower();
		foreach(DirectoryWatch watch in watches)if(watch.FolderPath.ToLower() == directory)return watch;
		return null;
	}
	
	/// <summary>
	/// Paths are compared in lower case, and the sender handed on becomes this FileWatch.
	/// </summary>
	private void OnWatchChanged(object sender, FileSystemEventArgs e) {
		//Repassar isto para cada ouvinte que precisa deste evento
		if(e.FullPath.ToLower() == filePath.ToLower() && this.changed != null)this.changed(this, e);
	}
}
