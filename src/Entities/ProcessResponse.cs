/*
 * Bundles a process run's standard output, standard error and exit code.
 */
namespace Tulpep.Boardgent.Utils.Entities
{
    public class ProcessResponse
    {
        public string StdOutput { get; set; }
        public string StdError { get; set; }
        public int ExitCode { get; set; }
    }
}
