using System;
using System.IO;

// The test assembly is built into the repository's out/ folder.
static class Repo
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
}
