/*
 * Starts the program: the settings and grammar are loaded first, then the licence is checked and
 * the main window runs.
 */
using System;
using System.Windows.Forms;

internal static class Program
{
	[STAThread]
	private static void Main()
	{
		Application.EnableVisualStyles();
		// AppEnvironment is touched before anything reads Localizer, whose start reads it in turn.
		if (AppEnvironment.KIDSGrammar == null)
		{
			return;
		}
		LicensedProduct mainForm = new LicensedProduct();
		LicenseChecker.CheckRegistration(mainForm);
		Application.Run(mainForm);
	}
}
