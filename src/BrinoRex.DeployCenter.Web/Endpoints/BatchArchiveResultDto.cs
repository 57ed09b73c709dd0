/*
 * Carries two counts, requested and archived, as a positional record with value equality.
 */
namespace BrinoRex.DeployCenter.Web;

public sealed record BatchArchiveResultDto(int Requested, int Archived);
