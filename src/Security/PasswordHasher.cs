namespace RallaTro.IO.Security;

/// <summary>
/// Handed to UserRepository by the service container; the repository calls none of its members.
/// </summary>
public class PasswordHasher
{
}
