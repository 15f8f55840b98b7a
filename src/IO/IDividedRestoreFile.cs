/*
 * Contract for divided files: report whether a number is missing, list every file, and combine
 * them at an output path, returning a string.
 */
using System.Collections.Generic;
namespace SignageWin.IO
{
	public interface IDividedRestoreFile
	{
		bool HasMissingNumber();
		IEnumerable<string> GetAllFiles();
		string Combine(string OutputPath);
	}
}
