using System;
using System.IO;

namespace WelroLix
{
    internal class DataFunctions
    {
        /// <summary>
        /// Appends the local time and the message as one line to Log.txt in the program's folder.
        /// </summary>
        public static void SaveToLog(string LogMsg)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log.txt");
            File.AppendAllText(path, DateTime.Now.ToString() + " " + LogMsg + Environment.NewLine);
        }
    }
}
