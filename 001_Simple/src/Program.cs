using System;
using System.Windows.Forms;
using VisTool;
using System.Diagnostics;

namespace Simple
{
    static class Program
    {
        private static VisToolContext run;
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                run = new VisToolContext();
                // Blocks until the context's message loop ends; the form opened in the constructor
                // runs inside it.
                Application.Run(run);
                run.Dispose(); //needed to clean the threads
            }
            catch (Exception ex)
            {
                Debug.Print("Main Error"+ ex.ToString());
                // run is still null if the constructor failed.
                if (run != null) run.Dispose();
            }
                
            Debug.Print("ExitThread");
            Application.ExitThread();
        }

        static void Dispose()
        {
            run.Dispose();
        }
    }
    class VisToolContext : ApplicationContext
    {
        public VisToolContext() 
        {
          Debug.Print("Start run");
          VisTool.FormTemplate f;
          int cloneID;
          try
          {
            // The map path is relative to the working directory, so it resolves only when run from
            // a build output folder two levels below the solution.
            VisTool.Parser.OpenMapFile("..\\..\\VisToolDemo\\EHR_05\\EHR.vism");
            f = VisTool.VisEngine.OpenForm("Patient_List", null, out cloneID);
            if (f == null) throw new Exception("Form Patient_List not opened");
            Debug.Print("Form opened");
          }
          catch (Exception ex)
          {
            Debug.Print("Run Error" +ex.ToString());
            throw; // no form to show: Main ends instead of running an empty message loop
          }

        }
    }
}
