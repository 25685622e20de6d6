/*
 * Each test writes makefiles into a fresh temporary project folder, runs EclipseBuild.exe there
 * through Run, and checks the files it rewrote, its output or its exit code. xUnit builds a new
 * instance per test, so every test gets its own folder, which Dispose deletes afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace EclipseBuild.Tests
{
	/**
	 * Each test writes a folder of makefiles, runs the built program in it as a user does
	 * (its own process, stubs/ and the program's folder on PATH) and reads what it rewrote and printed.
	 */
	public class EclipseBuildTests : IDisposable
	{
		static string BIN_DIR = AppContext.BaseDirectory;
		/// <summary>
		/// Four levels up from the output folder. Placed first on PATH, its tools are found before
		/// any of the same name elsewhere.
		/// </summary>
		static string STUBS_DIR = Path.GetFullPath(Path.Combine(BIN_DIR, "..", "..", "..", "..", "stubs"));
		static string ERROR_MESSAGE = "*** An error occured while parsing makefiles ***";
		/// <summary>
		/// Created when the instance is built, so the folder exists before any Write.
		/// </summary>
		string projectDir = Directory.CreateTempSubdirectory("eclipsebuild").FullName;
		int exitCode;

		public void Dispose()
		{
			Directory.Delete(projectDir, true);
		}

		/*	Writes a file of the given lines under the project folder
		 * 
		 * 	name - path of the file, relative to the project folder
		 * */
		private void Write(string name, params string[] lines)
		{
			string file = Path.Combine(projectDir, name);
			// Creates nested folders such as src/ first, because WriteAllLines does not create
			// them.
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllLines(file, lines);
		}

		private string[] Read(string name)
		{
			return File.ReadAllLines(Path.Combine(projectDir, name));
		}

		/*	Runs EclipseBuild.exe in the project folder and returns what it printed; its exit code is kept in exitCode
		 * 
		 * 	args - the arguments, as a user types them
		 * */
		private string Run(string args)
		{
			Process proc = new Process();
			proc.StartInfo.FileName = Path.Combine(BIN_DIR, "EclipseBuild.exe");
			proc.StartInfo.Arguments = args;
			proc.StartInfo.WorkingDirectory = projectDir;
			proc.StartInfo.UseShellExecute = false;
			proc.StartInfo.RedirectStandardOutput = true;
			// BIN_DIR is on PATH so that a rewritten makefile calling EclipseBuild.exe by name, as
			// in the post-build tests, can find it.
			proc.StartInfo.Environment["PATH"] = STUBS_DIR + Path.PathSeparator + BIN_DIR + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
			proc.Start();
			// The output is read to the end before WaitForExit, so a full pipe cannot block the
			// child while the test waits on it.
			string output = proc.StandardOutput.ReadToEnd();
			proc.WaitForExit();
			exitCode = proc.ExitCode;
			return output;
		}

		[Fact]
		public void LocalMakefileGetsEveryDrivePathConvertedAndQuietCompiler()
		{
			Write("src/subdir.mk",
				"C_SRCS += \\",
				"C:/proj/src/a.c d:/other/b.c \\",
				"src/%.o: ../src/%.c",
				"\tsde-gcc -O0 -c -o \"$@\" \"$<\"",
				"\tsde-gcc -I\"C:/inc\" -c \"$<\"");

			Run("");

			// Each drive path X:/ becomes /cygdrive/X/, keeping the letter's case, both in source
			// lists and inside -I"...". Each sde-gcc recipe gets an @ prefix.
			Assert.Equal(new string[] {
				"C_SRCS += \\",
				"/cygdrive/C/proj/src/a.c /cygdrive/d/other/b.c \\",
				"src/%.o: ../src/%.c",
				"\t@sde-gcc -O0 -c -o \"$@\" \"$<\"",
				"\t@sde-gcc -I\"/cygdrive/C/inc\" -c \"$<\"" }, Read("src/subdir.mk"));
		}

		[Fact]
		public void GlobalMakefileGetsQuietArchiverRebuiltLinkerAndPostBuildThroughProgram()
		{
			Write("makefile",
				"all:",
				"lib:",
				"\tsde-ar -r libx.a $(OBJS)",
				"app.elf:",
				"\tsde-ld -o app.elf $(OBJS) $(USER_OBJS) $(LIBS) -T x.ld",
				"\t-$(MAKE) --no-print-directory post-build");

			Run("");

			// The linker line moves the object lists before -o and leaves a trailing space.
			// $(MAKE) becomes EclipseBuild.exe after the leading -@.
			Assert.Equal(new string[] {
				"all:",
				"lib:",
				"\t@sde-ar -r libx.a $(OBJS)",
				"app.elf:",
				"\t@sde-ld $(OBJS)  $(USER_OBJS)  $(LIBS) -o app.elf -T x.ld ",
				"\t-@EclipseBuild.exe --no-print-directory post-build" }, Read("makefile"));
		}

		[Fact]
		public void DepsFileGetsEveryDrivePathConverted()
		{
			Write("src/a.d",
				"src/a.o: C:/proj/src/a.c  C:/proj/inc/a.h ../x.h",
				"C:/proj/inc/a.h:",
				"../x.h:  ");

			Run("");

			// On lines with drive paths, double spaces collapse to one. The last line has no drive
			// path and keeps its trailing spaces.
			Assert.Equal(new string[] {
				"src/a.o: /cygdrive/C/proj/src/a.c /cygdrive/C/proj/inc/a.h ../x.h",
				"/cygdrive/C/proj/inc/a.h:",
				"../x.h:  " }, Read("src/a.d"));
		}

		[Fact]
		public void MakeRunsWithTheArgumentsAndItsOutputAndErrorsAndExitCodeArePassedOn()
		{
			Write("makefile",
				"other:",
				"\t@echo wrong target",
				"fails:",
				"\t@false",
				"show:",
				"\t@echo target $@ value $(VALUE)",
				"\t@echo complaint >&2");

			string output = Run("show VALUE=42");

			Assert.Contains("target show value 42", output);
			// Only stdout is redirected, so this passes only if the program writes make's stderr
			// to its own output.
			Assert.Contains("complaint", output);
			Assert.DoesNotContain("wrong target", output);
			Assert.Equal(0, exitCode);

			Run("fails");

			// A failing recipe must give the same exit code as make, 2, rather than 0 or 1.
			Assert.Equal(2, exitCode);
		}

		[Fact]
		public void FailedRewriteReportsTheErrorAndMakeIsNotRun()
		{
			Write("makefile",
				"all:",
				"\t@echo make ran");
			// This line makes the rewrite fail. The program then prints ERROR_MESSAGE, exits with
			// 1 and never starts make.
			Write("src/subdir.mk",
				":/broken");

			string output = Run("");

			Assert.StartsWith(ERROR_MESSAGE, output);
			Assert.DoesNotContain("make ran", output);
			Assert.Equal(1, exitCode);
		}

		[Fact]
		public void PostBuildStepRunsThroughTheProgramAgain()
		{
			Write("makefile",
				"all:",
				"\t-$(MAKE) --no-print-directory post-build",
				"post-build:",
				"\t-@echo nested step ran");

			string output = Run("all");

			Assert.Contains("nested step ran", output);
		}
	}
}
