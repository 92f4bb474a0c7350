namespace BrireTo.SDK.LDConnectionStd.Interface
{
    /// <summary>
    /// The end of a program run: whether it finished, its exit code and what it wrote to its
    /// output and error streams.
    /// </summary>
    public class ProcessResult
    {
        public bool Completed { get; set; }

        public int ExitCode { get; set; }

        public string Output { get; set; }

        public string Error { get; set; }
    }
}
