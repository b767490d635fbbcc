namespace talnofen.tools.Publish;

public enum Mode
{
    Overwrite,
    Increment
}

public enum IncrementTarget
{
    Patch,
    Minor,
    Major
}
