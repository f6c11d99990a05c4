using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Widget = ePM_Widget.ePM_Widget;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WidgetTests
{
	/// <summary>
	/// Gives each test its own copy of the stand-ins' state (STUB_STATE) and closes the widgets and
	/// the stand-in programs it starts. The current folder is the state's, where the registry's
	/// BaseFolder finds no service to start.
	/// </summary>
	public abstract class WidgetTest : IDisposable
	{
		protected const string MainWindow = "Alririo Empowering Technology";
		protected static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
		protected readonly string State = Path.Combine(Path.GetTempPath(), "epm-" + Guid.NewGuid().ToString("N"));
		private readonly List<Widget> widgets = new List<Widget>();
		private readonly List<Process> programs = new List<Process>();

		protected WidgetTest()
		{
			Directory.CreateDirectory(State);
			foreach (string file in Directory.GetFiles(Path.Combine(Root, "stubs", "state")))
			{
				File.Copy(file, Path.Combine(State, Path.GetFileName(file)));
			}
			Environment.SetEnvironmentVariable("STUB_STATE", State);
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "stubs", "registry"));
			Environment.CurrentDirectory = State;
		}

		/// <summary>
		/// Writes the power status: ACLineStatus BatteryFlag BatteryLifePercent BatteryLifeTime BatteryFullLifeTime.
		/// </summary>
		protected void Power(string numbers)
		{
			File.WriteAllText(Path.Combine(State, "power"), numbers + "\n");
		}

		/// <summary>
		/// Starts the service stand-in, or with another title the main window's, and returns the
		/// lines it prints.
		/// </summary>
		protected List<string> StartProgram(string title = "ePower_DMC")
		{
			List<string> lines = new List<string>();
			Process program = new Process();
			program.StartInfo = new ProcessStartInfo(Path.Combine(Root, "stubs", "ePower", "ePower_DMC.exe"), "\"" + title + "\"");
			program.StartInfo.UseShellExecute = false;
			program.StartInfo.RedirectStandardOutput = true;
			program.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
			{
				lock (lines)
				{
					if (e.Data != null) lines.Add(e.Data);
				}
			};
			program.Start();
			program.BeginOutputReadLine();
			programs.Add(program);
			Assert.True(Pump(() => Widget_WIN32.WIN32.FindWindow(null, title) != 0));
			return lines;
		}

		/// <summary>
		/// Starts the widget as Main() does and shows it at 100,100.
		/// </summary>
		protected Widget NewWidget()
		{
			Widget widget = new Widget();
			widgets.Add(widget);
			widget.StartPosition = FormStartPosition.Manual;
			widget.Location = new Point(100, 100);
			widget.Show();
			Pump(() => false, 300);
			return widget;
		}

		protected static string Text(Form widget, string control)
		{
			return widget.Controls[control].Text;
		}

		protected static bool Printed(List<string> lines, string line)
		{
			lock (lines)
			{
				return lines.Contains(line);
			}
		}

		/// <summary>
		/// Runs the message loop until the condition holds or the time is up.
		/// </summary>
		protected static bool Pump(Func<bool> until, int milliseconds = 5000)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (true)
			{
				Application.DoEvents();
				if (until()) return true;
				if (watch.ElapsedMilliseconds > milliseconds) return false;
				Thread.Sleep(20);
			}
		}

		/// <summary>
		/// Moves and clicks the real pointer on the X display.
		/// </summary>
		protected static void Xdotool(string commands)
		{
			Process xdotool = Process.Start("xdotool", commands);
			Pump(() => xdotool.HasExited, 10000);
			Pump(() => false, 300);
		}

		public void Dispose()
		{
			foreach (Widget widget in widgets)
			{
				if (!widget.IsDisposed) widget.Dispose();
			}
			foreach (Process program in programs) Stop(program);
			Environment.CurrentDirectory = Root;
			Directory.Delete(State, true);
		}

		protected static void Stop(Process program)
		{
			program.Kill();
			program.WaitForExit();
		}

		private static string FindRoot(string folder)
		{
			return File.Exists(Path.Combine(folder, "ePM_Widget.csproj")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
		}
	}
}
