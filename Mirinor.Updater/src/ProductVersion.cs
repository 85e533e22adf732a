/*
 * Reports the assembly's version as major.minor.build, dropping the revision.
 */
using System.Reflection;

internal static class ProductVersion
{
    internal static string Value => typeof(ProductVersion).Assembly.GetName().Version!.ToString(3);
}
