/*
 * Returns true if any path segment is empty, "." or ".."; an empty array returns false.
 */
namespace SyleRen.AgentPortalLauncher
{
    internal static class UpdatePathExtensions
    {
        internal static bool AnyPartInvalid(this string[] parts)
        {
            foreach (string part in parts)
                if (part.Length == 0 || part == "." || part == "..") return true;
            return false;
        }
    }
}
