/*
 * Writes a text file after creating any missing directories above it, walking up through parents
 * recursively until one exists.
 */
using System.IO;

namespace cil2as
{
	static class FileWriter
	{
		public static void WriteFile(string file, string contents)
		{
			EnsureParentDirectoryExists(file);
			File.WriteAllText(file, contents);
		}

		private static void EnsureDirectoryExists(string directory)
		{
			// An empty name comes from a path with no directory part and needs nothing created.
			if (directory == "" || Directory.Exists(directory))
				return;

			EnsureParentDirectoryExists(directory);
			Directory.CreateDirectory(directory);
		}

		private static void EnsureParentDirectoryExists(string outputFile)
		{
			var parentDirectory = Path.GetDirectoryName(outputFile);
			EnsureDirectoryExists(parentDirectory);
		}
	}
}
