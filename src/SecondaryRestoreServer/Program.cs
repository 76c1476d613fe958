using System;
using System.Windows.Forms;

using Talvivel;
using SecondaryRestoreServer.Properties;

namespace SecondaryRestoreServer
{
   /// <summary>
   /// Entry point that only shows the progress window. The window starts the install by itself.
   /// </summary>
   static class Program
   {
      /// <summary>
      /// The main entry point for the application.
      /// </summary>
      [STAThread]
      static void Main()
      {
         Application.EnableVisualStyles();
         Application.SetCompatibleTextRenderingDefault(false);
         // Returns when the install thread closes the window, which ends the process.
         Application.Run(new ProgressWindow());
      }
   }
}
