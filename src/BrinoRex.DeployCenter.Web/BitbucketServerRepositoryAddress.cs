namespace BrinoRex.DeployCenter.Web;

/// <summary>REST API base, project key and repository slug of a Bitbucket Server/Data Center repository.</summary>
public sealed record BitbucketServerRepositoryAddress(Uri ApiBaseUrl, string ProjectKey, string RepositorySlug);
