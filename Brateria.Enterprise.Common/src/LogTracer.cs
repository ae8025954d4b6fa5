/*
 * Extracts the log lines written for one process id from daily text logs under
 * LogFolder\service\server\yyyyMM. Trace stores the extracted text in TextLines. When that text
 * mentions a suspension, or nothing was found, it appends matching text from every later day up to
 * today. TraceAndClearSensitive instead rewrites the day's files in place, cutting [*]-delimited
 * segments from the process's lines.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.IO;
using System.Text;
namespace Brateria.Enterprise.Common
{
	public class LogTracer
	{		
		public LogTracer(ILoggingSettings settings){
			this.Settings = settings;			
		}

		public ILoggingSettings Settings { get; set; } = default!;

		public string TextLines { get; set; } = default!;

		public void Trace(string serverName, string serviceName, System.DateTime processDate, int processId)
		{
			// A blank or missing LogFolder returns without touching TextLines.
			if (string.IsNullOrWhiteSpace(this.Settings.LogFolder) || !System.IO.Directory.Exists(this.Settings.LogFolder))
			{
				return;
			}

			string folder = System.IO.Path.Combine(this.Settings.LogFolder, serviceName);
			string filter = "*";
			folder = System.IO.Path.Combine(folder, serverName);
			// For 5 March 2024 this searches ...\202403 for *20240305.txt. A date in 2014 or
			// earlier keeps the server folder and takes every file beneath it.
			if (processDate.Year > 2014)
			{
				folder = System.IO.Path.Combine(folder, processDate.ToString("yyyyMM"));
				filter = "*" + processDate.ToString("yyyyMMdd") + ".txt";
			}
			// A missing service, server or month folder leaves nothing to trace.
			if (!System.IO.Directory.Exists(folder)) return;
			string[] files = System.IO.Directory.GetFiles(folder, filter, System.IO.SearchOption.AllDirectories);
			foreach (var logFilePath in files)
			{
				string text = this.ReadAllLinesNonExclusive(logFilePath, processId);
				if (!string.IsNullOrEmpty(text))
				{
					this.TextLines = text;
					// Each non-empty file replaces TextLines. The first one without either phrase
					// (compared in lowercase) ends the trace, so only text mentioning a suspension
					// falls through to the following days.
					if (!(this.TextLines.ToLower().Contains("process suspended") || this.TextLines.ToLower().Contains("suspending batch")))
					{
						return;
					}
				}
			}
			// Reached when every non-empty file mentioned a suspension or none had text. For a
			// process date of the 5th with today the 7th, files for the 6th and 7th are appended.
			System.DateTime nextDay = processDate.AddDays(1);
			// Loop while nextDay is before or equal to the current date
			while (nextDay.Date <= System.DateTime.Now.Date)
			{
				folder = System.IO.Path.Combine(this.Settings.LogFolder, serviceName);
				filter = "*" + nextDay.ToString("yyyyMMdd") + ".txt";
				// This search starts at the service folder, so it covers every server and month.
				string[] nextDayFiles = System.IO.Directory.GetFiles(folder, filter, System.IO.SearchOption.AllDirectories);
				foreach (var logFilePath in nextDayFiles)
				{
					this.TextLines += this.ReadAllLinesNonExclusive(logFilePath, processId);
				}
				nextDay = nextDay.AddDays(1);
			}
		}

		public void TraceAndClearSensitive(string serverName, string serviceName, System.DateTime processDate, int processId)
		{
			if (string.IsNullOrWhiteSpace(this.Settings.LogFolder) || !System.IO.Directory.Exists(this.Settings.LogFolder))
			{
				return;
			}

			string folder = System.IO.Path.Combine(this.Settings.LogFolder, serviceName);
			string filter = "*";
			folder = System.IO.Path.Combine(folder, serverName);
			if (processDate.Year > 2014)
			{
				folder = System.IO.Path.Combine(folder, processDate.ToString("yyyyMM"));
				filter = "*" + processDate.ToString("yyyyMMdd") + ".txt";
			}
			if (!System.IO.Directory.Exists(folder)) return;

			string[] files = System.IO.Directory.GetFiles(folder, filter, System.IO.SearchOption.AllDirectories);
			foreach (var logFilePath in files)
			{
				// lock mechanism, to allow file logging during read/write or read-only access
				if (!System.IO.File.Exists(logFilePath + ".lck"))
				{
					// Disposing the FileStream at once leaves only an empty marker file, which is
					// deleted after the rewrite.
					using (System.IO.File.Create(logFilePath + ".lck")) { }
				}
				string[] lines = EncodingTextFileHelper.ReadAllLines(logFilePath);
				int 
					firstLineIndex = -1, 
					lastLineIndex = -1;

				// extract only logs with processId
				for (int i = 0; i < lines.Length; i++)
				{
					if (lines[i].Contains("[PID=" + processId + "]"))
					{
						if (firstLineIndex == -1)
						{
							firstLineIndex = i;
						}
						else
						{
							lastLineIndex = i;
						}
					}
				}
				// A single match makes the range that one line. With no match both stay -1, and
				// the later loops do nothing.
				if (lastLineIndex == -1)
				{
					lastLineIndex = firstLineIndex;
				}
				// extract sometimes one grouped of multi line that has starting log with different processId, but ending processId is our current processId
				for (int i = firstLineIndex - 1; i >= 0; i--)
				{
					firstLineIndex = i + 1;
					if (lines[i].Contains("[PID=") || lines[i].Contains("already being processed") || lines[i].Contains("Checking first") || lines[i].Contains("count:")) break;
				}

				// remove contents of [*] in the log
				for (int i = firstLineIndex; i >= 0 && i <= lastLineIndex; i++)
				{
					var idx1 = lines[i].IndexOf("[*]");
					if (idx1 > -1)
					{
						// Searching from idx1 + 2 skips the opening marker, and the removed length
						// spans both markers, so "a [*]x[*] b" becomes "a  b". Without a closing
						// marker the line is cut at the first one. Only the first pair on each
						// line is removed.
						var idx2 = lines[i].IndexOf("[*]", idx1 + 2);
						if (idx2 > -1)
						{
							lines[i] = lines[i].Remove(idx1, idx2 - idx1 + 3);
						}
						else
						{
							lines[i] = lines[i].Substring(0, idx1);
						}
					}
				}
				// Every file found is written back, including those without the process id.
				EncodingTextFileHelper.WriteAllLines(logFilePath, lines);
				System.IO.File.Delete(logFilePath + ".lck");
			}
		}

		private string ReadAllLinesNonExclusive(string logFilePath, int processId)
		{
			string[] parts = logFilePath.Split('_');
			var logDate = parts.Length > 3 ? logFilePath.Split('_')[2] + "_" + parts[1] : parts[1];
			// These are lowercase because they are compared with lowercased lines below.
			List<string> filters = new List<string>()
			{
				"[pid=",
				"already being processed",
				"checking first",
				"count:",
				"parsing",
				 "corrupted"
			};
			StringBuilder resultContent = new StringBuilder();
			string[] lines = EncodingTextFileHelper.ReadAllLines(logFilePath);
			int firstLineIndex = -1, lastLineIndex = -1, counter = 0;

			// extract only logs with processId
			for (int i = 0; i < lines.Length; i++)
			{
				if (lines[i].Contains("[PID=" + processId + "]"))
				{
                    counter = 0;
                    if (firstLineIndex == -1)
					{
						firstLineIndex = i;
					}
					else
					{
						lastLineIndex = i;
					}
				}
				else if (firstLineIndex > -1)
				{
					counter++;
					// After the first match, 13 consecutive lines without the id end the scan; any
					// match resets the count.
					if (counter == 13)break;
                   
                }
			}

			if (lastLineIndex == -1)
			{
				lastLineIndex = firstLineIndex;
			}

			// With no match nothing is appended and lastLineIndex stays -1, so the continuation
			// loop is skipped and an empty string is returned.
			if (firstLineIndex > -1)
			{
				// extract sometimes one grouped of multi line that has starting log with different processId, but ending processId is our current processId
				for (int i = firstLineIndex - 1; i >= 0; i--)
				{
					firstLineIndex = i + 1;
					if (filters.Any(p => lines[i].ToLower().Contains(p))) break;
				}

				// check for starting/opening of extended logging
				for (int i = firstLineIndex; i <= lastLineIndex; i++)
				{
					// Each kept line is prefixed with logDate and a tab.
					resultContent.AppendLine(logDate + "\t" + lines[i]);
				}
			}

			// check for followings of extended logging
			int lineIndex = lastLineIndex;

			// Each pass scans from just after the previous range to the next run of matches. A
			// pass ends 13 non-matching lines after its run, or at the end of the file. These
			// later runs are not extended backwards, and lines between runs are dropped.
			while (lineIndex != -1 && lineIndex < lines.Length - 1)
			{
				firstLineIndex = -1;
				lastLineIndex = -1;
				for (int i = lineIndex + 1; i < lines.Length; i++)
				{
					lineIndex++;
					if (lines[i].Contains("[PID=" + processId + "]"))
					{
                        counter = 0;
                        if (firstLineIndex == -1)
						{
							firstLineIndex = i;
						}
						else
						{
							lastLineIndex = i;
						}
					}
					else if (firstLineIndex > -1)
					{
						counter++;
						if (counter == 13) break;
					}
				}

				if(lastLineIndex == -1)
				{
					lastLineIndex = firstLineIndex;
				}
				if (firstLineIndex > -1)
				{
					// extract only logs with the first-last index
					for (int i = firstLineIndex; i <= lastLineIndex; i++)
					{
						resultContent.AppendLine(logDate + "\t" + lines[i]);
					}
				}
			}

			return resultContent.ToString();
		}
	}
}
