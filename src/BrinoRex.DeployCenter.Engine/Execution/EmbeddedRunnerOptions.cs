namespace BrinoRex.DeployCenter.Engine.Execution;

/// <summary>Settings of the in-process runner (section DeployCenter:EmbeddedRunner).</summary>
public sealed class EmbeddedRunnerOptions
{
    /// <summary>Root of the job work directories (&lt;root&gt;/&lt;executionId&gt;/&lt;jobKey&gt;).</summary>
    public string WorkRoot { get; set; } = string.Empty;

    /// <summary>Jobs the embedded runner runs at once.</summary>
    public int Slots { get; set; } = 4;

    /// <summary>How often the runner looks for ready jobs.</summary>
    public int PollIntervalMilliseconds { get; set; } = 500;

    /// <summary>Whether work directories are deleted when a job finishes.</summary>
    public bool CleanWorkDirectories { get; set; } = true;
}
