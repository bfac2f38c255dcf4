namespace EVRENO.Contracts
{
    /// <summary>
    /// Interface for executing a script command as job
    /// </summary>
    public interface SkriptCommand : BasicPlugin
    {
        /// <summary>
        /// Get's the command name to call on skript syntax level
        /// </summary>
        /// <returns>The command name</returns>
        string getCommandName();

        /// <summary>
        /// Checks if a command line is usable
        /// <b>The CommandLine does not contain the command name!</b>
        /// </summary>
        /// <param name="CommandLine">The command line</param>
        /// <returns>If the command could be parsed by the plugin</returns>
        bool canUseCommandLine(string CommandLine);

        /// <summary>
        /// Execute the command for a given  command line
        /// </summary>
        /// <param name="CommandLine">The command line</param>
        /// <param name="callback">access information and callback to engine</param>
        /// <returns>A value produced by the command</returns>
        EVRENO_ResultData executeCommand(string CommandLine, EVRENO_getDelegate callback);
    }
}
