using System;
using System.Diagnostics;
using System.IO;

/**
 * This app must be in the PATH or you may run into problems with invoking it.
 * It has to be there because it is used as the build tool and the build tool is invoked from the root directory of the project.
 * Therefore it may be that the PATH env. variable in the root directory does not contain the path to this application
 * and some post-make commands might fail.
 * 
 * To (re)build the project run
 * 	make
 * To clean the project run
 * 	make clean
 * To start the program after building run:
 *	make start
 * (Note that the make start target can be triggered directly only in the root directory of the project).
 */

namespace EclipseBuild
{
	class main
	{
		static string LOCAL_MAKEFILE = "subdir.mk";
		static string GLOBAL_MAKEFILE = "makefile";
		static string DEPS_FILE_SUFFIX = ".d";
		static string GCC = "sde-gcc";
		static string ARCHIVER = "sde-ar";
		static string LINKER = "sde-ld";
		static string MAKE = "sde-make";
		static string OBJECTS = " $(OBJS) ";
		static string USER_OBJECTS = " $(USER_OBJS) ";
		static string LIBS = " $(LIBS) ";
		static string POST_BUILD = "post-build";
		static string MAKE_TOOL = "EclipseBuild.exe";
		static string MAKE_PARAM_IN_MAKEFILE = "$(MAKE)";
		static Process makeProc = new Process();
		static string makeParams;

		static void Main(string[] args)
		{			
			// Build arguments string from array of args, to take all parameters that were passed to make
			foreach (string arg in args)
			{
				// Each argument is followed by a space, so the string handed to make ends with a
				// trailing space. With no arguments it stays null and make runs with no arguments.
				makeParams += arg + " ";
			}
			
			// An exception from any file rewrite, or from starting make, lands in the catch below,
			// and make is then never run. The program exits with make's exit code, or 1 after an error.
			try
			{
				ParseFiles(Directory.GetCurrentDirectory());
		
				makeProc.StartInfo.WorkingDirectory = Directory.GetCurrentDirectory();
				makeProc.StartInfo.FileName = MAKE;
				makeProc.StartInfo.UseShellExecute = false;
				makeProc.StartInfo.RedirectStandardError = true;
				makeProc.StartInfo.RedirectStandardOutput = true;
				makeProc.StartInfo.CreateNoWindow = true;
				makeProc.StartInfo.Arguments = makeParams;

				makeProc.OutputDataReceived += new DataReceivedEventHandler(standardOuputEventHandler);
				makeProc.ErrorDataReceived += new DataReceivedEventHandler(standardErrorEventHandler);  

				makeProc.Start();

				// The asynchronous reads may only begin after Start, and the handlers must be
				// attached before that.
				makeProc.BeginOutputReadLine();
				makeProc.BeginErrorReadLine();

				// WaitForExit without a timeout also waits until both redirected streams reach end
				// of stream, so no output is lost.
				makeProc.WaitForExit();
				Environment.ExitCode = makeProc.ExitCode;
			}
			catch (Exception e) //main point of failure is when converting the makefile paths
			{
				Console.WriteLine("*** An error occured while parsing makefiles ***");
				Console.WriteLine(e.Message);
				Environment.ExitCode = 1;
			}
		}

		/*	Find all makefiles recursively, from the given directory
		 * 
		 * 	cwd - directory from which to perform recursive search
		 */
		private static void ParseFiles(string cwd)
		{
			//Find all files in current directory
			string[] files = Directory.GetFiles(cwd);

			//Find all subdirectories in current directory
			string[] dirs = Directory.GetDirectories(cwd);
			
			//Parse makefiles in current directory (if any)
			foreach (string file in files)
			{
				// The EndsWith tests are case-sensitive and match any name ending in the text. For
				// example, "Makefile" is skipped, while "xmakefile" is parsed as a global
				// makefile.
				if (file.EndsWith(LOCAL_MAKEFILE))
				{	
					ParseLocalMakefile(file);
				}
				else if(file.EndsWith(GLOBAL_MAKEFILE))
				{	
					ParseGlobalMakefile(file);
				}
				else if(file.EndsWith(DEPS_FILE_SUFFIX))
				{
					ParseDepsFile(file);
				}
			}
			
			//Recursively parse subdirs
			foreach (string dir in dirs)
			{
				ParseFiles(dir);
			}
		}
		
		/* Replaces the drive at the beginning of a path ("C:") with /cygdrive/<Drive_letter>, so that gcc can understand the path,
		 * and adds '@' before gcc so that it is not echoed
		 * 
		 * file - path to the makefile
		 * */
		private static void ParseLocalMakefile(string file)
		{
			/*
			 *  Makefile is simply array of strings, where each matching (or containing) string
			 *  is target and subsequent strings starting with tab (\t) are dependencies
			 *  Therefore whole array is read into memory
			 */

			int atPos;
			string[] makefile = File.ReadAllLines(file);
			
			string fixedLine = "";
			string beforeNew = "";
			string afterNew = "";
			
			for (int i = 0; i < makefile.Length; i++)
			{
				// Each drive path in the line is converted, then '@' is added before the compiler
				// name.
				while (makefile[i].Contains(":/"))
				{
					// If ":/" sits at index 0, atPos - 1 is -1 and the indexing throws. That
					// aborts the whole run through the catch in Main.
					atPos = makefile[i].IndexOf(":/"); //the first path left in the line is converted
					char driveLetter = makefile[i][atPos - 1]; //take the 1st character before ':' which is the drive, e.g. C:/path/to/dir
					
					beforeNew = makefile[i].Substring(0, atPos - 1);
					afterNew = makefile[i].Substring(atPos + 1, makefile[i].Length - atPos - 1); //index starting after ':' because the remainder is all in one chunk
					// Example: "\tC:/src/a.c" becomes "\t/cygdrive/C/src/a.c", and the drive
					// letter keeps its case.
					fixedLine = beforeNew + "/cygdrive/" + driveLetter + afterNew;
					
					makefile[i] = fixedLine;
				}
				if (makefile[i].Contains(GCC))
				{
					atPos = makefile[i].IndexOf(GCC); //add @ before SDE, so it is not echoed
					
					beforeNew = makefile[i].Substring(0, atPos);
					afterNew = makefile[i].Substring(atPos + GCC.Length, makefile[i].Length - atPos - GCC.Length);
					
					// Files are rewritten in place, so running again on the same makefile adds a
					// second '@' before an already prefixed compiler name.
					fixedLine = beforeNew + "@" + GCC + afterNew;
				
					makefile[i] = fixedLine;
				}
			}
			
			// WriteAllLines rewrites every line with Environment.NewLine endings, even when
			// nothing changed.
			File.WriteAllLines(file, makefile);
		}
		
		/* Adds '@' before the archiver and the linker so they are not echoed, rebuilds the linker line
		 * and replaces $(MAKE) in the post-build step with this tool
		 * 
		 * file - path to the makefile
		 * */
		private static void ParseGlobalMakefile(string file)
		{
			int atPos;
			string[] makefile = File.ReadAllLines(file);
			
			string fixedLine = "";
			string beforeNew = "";
			string afterNew = "";
			
			for (int i = 0; i < makefile.Length; i++)
			{
				if (makefile[i].Contains(ARCHIVER))
				{
					atPos = makefile[i].IndexOf(ARCHIVER); //add @ before archiver, so that it is not echoed by the build tool
					
					beforeNew = makefile[i].Substring(0, atPos);
					afterNew = makefile[i].Substring(atPos + ARCHIVER.Length, makefile[i].Length - atPos - ARCHIVER.Length);
					
					fixedLine = beforeNew + "@" + ARCHIVER + afterNew;
				
					makefile[i] = fixedLine;
				}
				else if (makefile[i].Contains(LINKER))
				{
					// The split is on spaces only, so a leading tab stays attached to the first
					// token. Since that token contains the linker name, it is dropped along with
					// it.
					string[] splitLine = makefile[i].Split(new string[1] { " " }, StringSplitOptions.RemoveEmptyEntries); //remove empty entries

					// Example: "\tsde-ld -o app $(OBJS) $(LIBS)" becomes "\t@sde-ld $(OBJS)
					// $(USER_OBJS)  $(LIBS) -o app ". The object and library variables always come
					// first, and the remaining tokens follow in their original order.
					fixedLine = "\t@" + LINKER + OBJECTS + USER_OBJECTS + LIBS; //the line starts with @LINKER followed by object files and libs
					
					for (int a = 0; a < splitLine.Length; a++)
					{
						if (!splitLine[a].Contains(LINKER))
						{
							if (!splitLine[a].Contains(OBJECTS.Trim()) && !splitLine[a].Contains(USER_OBJECTS.Trim()) && !splitLine[a].Contains(LIBS.Trim()))
							{
								fixedLine += splitLine[a] + " ";
							}
						}
					}
					
					makefile[i] = fixedLine;
				}
				else if (makefile[i].Contains(POST_BUILD))
				{
					// Nested make calls in the post-build step are routed through this tool, so
					// they parse their files again before running make.
					makefile[i] = makefile[i].Replace(MAKE_PARAM_IN_MAKEFILE, "@" + MAKE_TOOL);
				}
			}
			
			File.WriteAllLines(file, makefile);
		}
		
		/* Replaces the drive at the beginning of each path ("C:") with /cygdrive/<Drive_letter>, so that 'make' can understand it
		 * Words of each line are joined again with a single space
		 * 
		 * file - path to the dependency file
		 * */
		private static void ParseDepsFile(string file)
		{
			int atPos;
			string[] deps = File.ReadAllLines(file);
			
			string tempResult = "";
			char driveLetter = ' ';
			string beforeNew = "";
			string afterNew = "";
			
			for (int i = 0; i < deps.Length; i++)
			{
				if (deps[i].Contains(":/"))
				{
					// Tokens are rejoined with single spaces, so runs of spaces collapse. Tabs are
					// kept inside tokens because only ' ' is a separator.
					string[] splitLine = deps[i].Split(new char[1] {' '}, StringSplitOptions.RemoveEmptyEntries); //split on space and remove empty entries
					
					tempResult = "";
					
					for (int j = 0; j < splitLine.Length; j++)
					{
						if (splitLine[j].Contains(":/"))
						{
							atPos = splitLine[j].IndexOf(":/");
							driveLetter = splitLine[j][atPos - 1];
						
							beforeNew = splitLine[j].Substring(0, atPos - 1);
							afterNew = splitLine[j].Substring(atPos + 1, splitLine[j].Length - atPos - 1);
						
							// As in the local makefile, every path token in the line is
							// converted, not only the first.
							tempResult +=  beforeNew + "/cygdrive/" + driveLetter + afterNew + " ";
						}
						else
						{
							tempResult += splitLine[j] + " "; //do not replace anything, just add the same word with a space
						}
					}
					tempResult = tempResult.Trim(); //get rid of the white space at the end of the line
					deps[i] = tempResult;
				}
			}
			
			File.WriteAllLines(file, deps);
		}
		
		private static void standardOuputEventHandler(object sendingProcess, DataReceivedEventArgs outLine)
		{
			// A null line marks the end of that stream and is not printed.
			if (outLine.Data != null) //when the program terminates it sends null
			{
				Console.WriteLine(outLine.Data);
			}
		}
		
		private static void standardErrorEventHandler(object sendingProcess, DataReceivedEventArgs outLine)
		{
			if (outLine.Data != null)
			{
				Console.WriteLine(outLine.Data);
			}
		}
	}
}
