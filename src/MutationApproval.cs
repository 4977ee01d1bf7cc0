namespace Sailor.AI.Integration.Contracts.Mutations;

/// <summary>
/// The approval a Sailor call carries for mutations.
/// </summary>
public enum MutationApproval
{
    /// <summary>The call carries no approval.</summary>
    None,

    /// <summary>The caller approved the mutation.</summary>
    Approved
}
