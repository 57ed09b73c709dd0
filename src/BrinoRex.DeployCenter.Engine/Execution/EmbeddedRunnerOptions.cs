namespace BrinoRex.DeployCenter.Engine.Execution;

/// <summary>Settings of the in-process runner (section DeployCenter:EmbeddedRunner).</summary>
public sealed class EmbeddedRunnerOptions
{
    /// <summary>Root of the job work directories (&lt;root&gt;/&lt;executionId&gt;/&lt;jobKey&gt;).</summary>
    public string WorkRoot { get; set; } = string.Empty;
}
