// Stand-in for Stingray.UserManagement.AspNetCore, which no registry serves. The host only
// registers this type; nothing here calls a member of it, so it has none.
namespace Stingray.UserManagement.AspNetCore;

/// <summary>Executes calls on behalf of a user; registered by the host.</summary>
public sealed class UserCallExecutor;
