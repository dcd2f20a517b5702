/*
 * Plain data holder with two settable lists, one of strings and one of FileInfo entries.
 */
using static FenneMex.Internet.Ftp;
using System.Collections.Generic;

namespace JalreDex
{
	public class DirectoryListing
	{
		public List<string> CommandFiles { get; set; }
		public List<FileInfo> PartialUpdateFiles { get; set; }
	}
}
