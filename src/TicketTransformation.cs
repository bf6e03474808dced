/*
 * Copies a ticket file line by line into a new file, rejoining the lines with a newline plus two
 * spaces. Input of one line or fewer produces no output.
 */
using System.IO;
using Ixvera.Proglibs.Dus;
using System.Collections.Generic;

namespace Ixvera.Ctlrsvc.JDFProcessor.Server
{
    public class TicketTransformation
    {
        /// <summary>
        /// An empty list writes nothing and leaves any existing file untouched. Otherwise the file
        /// is overwritten. True is returned in both cases.
        /// </summary>
        private static bool WriteFile(List<string> contents, string fileName)
        {
            if (contents.Count > 0)
            {
                string fileContent = ListToString(contents);
                StreamWriter wr = new StreamWriter(fileName, false);
                wr.Write(fileContent);
                wr.Close();
            }
            return true;
        }

        private static string ListToString(List<string> strArray)
        {
            string allString = "";
            foreach (string str in strArray)
            {
                // Example: lines "<a>" and "</a>" give "<a>\n  </a>\n  ", with a trailing
                // separator.
                allString = allString + str + "\n  ";
            }
            return allString;
        }
        public static void ChangeTicketHeaderAndSave(string inputFileName, string outputFileName)
        {
            try
            {
                List<string> tempCopy = new List<string>(File.ReadAllLines(inputFileName));
                // Files with zero or one line are skipped. Read and write errors are caught and
                // traced, not rethrown.
                if (tempCopy.Count > 1)
                {
                    List<string> ticketXml = new List<string>();
                    for (int i = 0; i < tempCopy.Count; i++)
                    {
                        ticketXml.Add(tempCopy[i]);
                    }
                    WriteFile(ticketXml, outputFileName);
                }
            }
            catch (System.Exception e)
            {
                Dus.Trace2(string.Format("Exception {0} during ChangeTicketHeaderAndSave", e.ToString()));
            }
        }
    }
}
