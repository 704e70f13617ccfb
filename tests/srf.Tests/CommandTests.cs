using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace srf.Tests
{
    /// <summary>
    /// Each test runs the stand-in Rhino with the real plug-in, as a user does, feeding it lines on
    /// standard input and reading what it prints.
    /// </summary>
    public class CommandTests
    {
        private const string Started = "自动切换输入法已启动（Rhino前台=英文/中文，其他程序=中文）。";
        private const string Stopped = "自动切换输入法已停止。";
        private static readonly string[] English = { "已切换到 英文 (Rhino输入区) 输入法。", "Rhino 输入区 -> 切换到英文。" };

        [Fact]
        public void ZysrfSwitchesWithFocus()
        {
            string[] output = RunRhino("zysrf", "focus viewport", "focus panel", "focus viewport", "focus other",
                "focus commandline", "focus none", "zysrf");

            Assert.Equal(new[]
            {
                Started, English[0], English[1],
                "已切换到 中文 (Rhino非输入区/离开Rhino) 输入法。", "Rhino 非输入区 -> 切换到中文。",
                English[0], English[1],
                "向当前前台窗口发送切换中文消息。", "离开 Rhino -> 切换到中文。",
                English[0], English[1],
                "Rhino 失去焦点 (Handle 0) -> 切换到中文。", "已切换到 中文 (Rhino失焦) 输入法。",
                "自动切换输入法已在运行中。",
            }, output);
        }

        [Fact]
        public void ZysrfoffStopsSwitching()
        {
            // After zysrfoff the focus move prints nothing, and a second zysrfoff prints the same
            // stopped line again.
            string[] output = RunRhino("zysrf", "focus none", "zysrfoff", "focus commandline", "zysrfoff");

            Assert.Equal(new[]
            {
                Started, English[0], English[1],
                "Rhino 失去焦点 (Handle 0) -> 切换到中文。", "已切换到 中文 (Rhino失焦) 输入法。",
                Stopped, Stopped,
            }, output);
        }

        private static string[] RunRhino(params string[] lines)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(folder, "Rhino.exe")}\" \"{Path.Combine(folder, "srf.dll")}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            using (Process rhino = Process.Start(start))
            {
                rhino.StandardInput.Write(string.Join("\n", lines) + "\n");
                rhino.StandardInput.Close();
                string output = rhino.StandardOutput.ReadToEnd();
                rhino.WaitForExit();
                Assert.Equal(0, rhino.ExitCode);
                // Blank lines are dropped, so the expected arrays hold only printed text.
                return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }
    }
}
