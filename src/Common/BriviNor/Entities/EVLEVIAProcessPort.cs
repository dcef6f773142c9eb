/*
 * Runs netstat with numeric addresses and owning process IDs, then scans its text for the first
 * TCP or UDP line whose local port matches. It wraps that PID and port in an EVLEVIAProcessPort.
 * The process name and session ID are looked up from the PID on first read, and both properties
 * share one Process object.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.IO;

namespace BriviNor.Entities
{
	public class EVLEVIAProcessPort
	{
		/// <summary>
		/// Returns a Process and Process ID listening on a specific port number. 
		/// This will include listeners on All interfaces (0.0.0.0) as well as localhost (127.0.0.1)
		/// </summary>
		/// <param name="portNo"></param>
		/// <returns></returns>
		 
		public static EVLEVIAProcessPort GetNetStatPortsByPortNumber(int portNo)
		{
			// Stays null when no line matches the port, so callers must handle a null result.
			EVLEVIAProcessPort ret = null;

			using(Process P = new Process())
			{
				ProcessStartInfo PSI = new ProcessStartInfo();
				PSI.FileName="netstat.exe";
				PSI.Arguments = "-a -n -o";
				PSI.WindowStyle = ProcessWindowStyle.Hidden;
				PSI.UseShellExecute = false;

				PSI.RedirectStandardInput = true;
				PSI.RedirectStandardOutput = true;
				PSI.RedirectStandardError = true;
				PSI.CreateNoWindow = true;

				P.StartInfo = PSI;
				P.Start();

				StreamReader SR = P.StandardOutput;
				StreamReader SRError = P.StandardError;

				// Both streams are read to the end before waiting, so the text holds all of
				// netstat's output followed by any error text.
				string strOutput = SR.ReadToEnd() + SRError.ReadToEnd();

				P.WaitForExit();

				if(P.ExitCode != 0) {
					throw new Exception("NetStat command failed.   This may require elevated permissions.");
				}

				string[] strEntries = Regex.Split(strOutput, "\r\n");

				foreach(string s in strEntries)
					{
						//Split the line into space delimited paragraphs
						string[] Paragraphs = Regex.Split(s, @"\s+");
						if(Paragraphs.Length > 4)
						{
							if(Paragraphs[1].Equals("UDP") || Paragraphs[1].Equals("TCP"))
							{
								string IP_Port = Regex.Replace(Paragraphs[2], @"\[(.*?)\]", "1.1.1.1");
								int Port_number = Convert.ToInt32(IP_Port.Split(':')[1]);

								if(Port_number == portNo)
								{
									// UDP lines have no state column, so their PID sits one column
									// earlier than on TCP lines.
									int pid = (Paragraphs[1] == "UDP" ?  Convert.ToInt32 (Paragraphs[4]) : Convert.ToInt32 (Paragraphs[5]));

									ret = new EVLEVIAProcessPort(pid, Port_number);
									// Only the first match is kept, and any local port match
									// counts, whatever its protocol or state.
									break;
								}
							}
						}
					}
			}
                        
            return ret;
        }


        private Process CurrentProcess;
        private string FieldProcessName = string.Empty;
        private int FieldProcessId;
        private int FieldPortNumber;
        private int FieldSessionID;

        internal EVLEVIAProcessPort(int processId, int portNumber)
        {
            FieldProcessId = processId;
            FieldPortNumber = portNumber;
        }

        public string ProcessName
        {
            get
            {
                if(string.IsNullOrEmpty(FieldProcessName))
                {
                    if(CurrentProcess == null)
                    {
                        // GetProcessById throws if that PID is no longer running, since the PID
                        // comes from an earlier netstat snapshot.
                        CurrentProcess = Process.GetProcessById(ProcessId);
                    }

                    FieldProcessName = CurrentProcess.ProcessName;
                }

                return FieldProcessName;
            }
        }

        public int ProcessId
        {
            get
            {
                return FieldProcessId;
            }
        }

        public int PortNumber
        {
            get
            {
                return FieldPortNumber;
            }
        }

        public int SessionID
        {
            get
            {
                // Zero means not yet read, so a process in session 0 is queried again on every
                // access.
                if(FieldSessionID == 0)
                {
                    if(CurrentProcess == null)
                    {
                        CurrentProcess = Process.GetProcessById(ProcessId);
                    }

                    FieldSessionID = CurrentProcess.SessionId;
                }

                return FieldSessionID;
            }
        }
    }
}
