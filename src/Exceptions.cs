namespace talnofen.tools.Publish;

/// <summary>
/// The messages the program shows. They go through Spectre markup, so none holds a square bracket.
/// </summary>
internal static class Exceptions
{
    public const string missing_mode = "No mode was given.";
    public const string could_not_parse_mode = "Could not parse mode '{0}'.";
    public const string missing_increment_target = "No increment target was given.";
    public const string could_not_parse_target = "Could not parse target '{0}'.";
    public const string missing_destinations = "No destinations were given.";
    public const string flag_parameter_length_incorrect = "Flag {0} takes {1} parameter(s), but {2} were given.";
    public const string flag_parameter_type_incorrect = "Parameter {1} of flag {0} must be of type {2}, but was '{3}'.";
    public const string generic_error = "An error occurred: {0}";
    public const string dotnet_pack_failure = "dotnet pack failed with exit code {0}.";
    public const string destination_invalid = "Destination '{0}' is not valid.";
    public const string destination_type_not_supported = "Destination type of '{0}' is not supported.";
    public const string destination_successful = "Published to '{0}'.";
    public const string no_such_file = "No such file: '{0}'.";
    public const string failed_to_clean_up = "Failed to clean up '{0}': {1}";
    public const string version_string_not_formatted_correctly = "Version '{0}' is not formatted as X.Y.Z or X.Y.Z-suffix.";
    public const string ssh_and_no_authentication = "An ssh destination needs a password in its address or the --ssh-keyfile flag.";
    public const string project_file_count_incorrect = "Expected one project file (*.csproj) in '{0}', found {1}.";
}
