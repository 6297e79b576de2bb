/*
 * Console logger: Info and Error both write a timestamped line, Debug does so only when verbose,
 * and a child-process instance suppresses all three, while Print always writes the raw text.
 */
using System;

namespace Tulpep.Boardgent.Utils
{
    public class Logging
    {
        private bool _verbose;
        private bool _childProcess;
        public Logging(bool verbose, bool childProcess = false)
        {
            _verbose = verbose;
            _childProcess = childProcess;
        }
        public void Print(string text)
        {
            Console.WriteLine(text);
        }
        public void Info(string text)
        {
            WriteMessage(text);
        }
        public void Error(string text)
        {
            WriteMessage(text);
        }
        public void Debug(string text)
        {
            if (_verbose)
                WriteMessage(text);
        }
        private void WriteMessage(string text)
        {
            // The timestamp is DateTime.Now in the current culture's format.
            if (!_childProcess)
                Console.WriteLine($"{DateTime.Now}\t{text}");
        }
    }
}
