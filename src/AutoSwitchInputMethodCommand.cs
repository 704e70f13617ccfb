/*
 * Runs a 200 ms polling loop that keeps the keyboard layout in step with focus: English while a
 * text box, an edit control or a viewport window of this process has keyboard focus, Chinese
 * otherwise. RunCommand picks the installed English and Chinese input languages, caches their
 * layout handles, starts a System.Timers timer and runs one check at once. Each tick hops to the
 * Rhino UI thread before calling CheckAndSwitch, which compares the foreground process and focused
 * window against the values remembered in static fields and switches only on a change. Stop
 * disposes the timer and resets that remembered state.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text; // Required for StringBuilder
using System.Windows.Forms; // Required for InputLanguage
using System.Timers;
using Rhino;
using Rhino.Commands;
using Timer = System.Timers.Timer;

namespace srf
{
    /// <summary>
    /// All state is static, so one polling loop serves the whole process, and StopZysrfCommand can
    /// end it without a reference to this instance.
    /// </summary>
    public class AutoSwitchInputMethodCommand : Command
    {
        // --- Windows API for Keyboard Layout & Messaging ---
        private const uint KLF_ACTIVATE = 0x00000001;
        /// <summary>
        /// With this flag ActivateKeyboardLayout applies the layout to every thread of this
        /// process, not only the calling thread.
        /// </summary>
        private const uint KLF_SETFORPROCESS = 0x00000100;
        /// <summary>
        /// Asks the receiving window to switch to the layout handle passed in lParam.
        /// </summary>
        private const int WM_INPUTLANGCHANGEREQUEST = 0x0050; // 80

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// GetFocus only reports the focused window of the calling thread's queue, which is why
        /// checks run on the Rhino UI thread.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetFocus();

        [DllImport("user32.dll")]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll")]
        private static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr ActivateKeyboardLayout(IntPtr hkl, uint flags);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        // --- Static fields ---
        private static bool _isRunning = false;
        /// <summary>
        /// Created by RunCommand and set back to null by Stop, so a null timer means no loop is
        /// running.
        /// </summary>
        private static Timer _timer;
        /// <summary>
        /// Null when no matching language is installed; SwitchToInputLanguage then does nothing for
        /// that side.
        /// </summary>
        private static InputLanguage _englishInputLanguage = null;
        private static InputLanguage _chineseInputLanguage = null;
        private static IntPtr _englishHKL = IntPtr.Zero;
        private static IntPtr _chineseHKL = IntPtr.Zero;
        /// <summary>
        /// Both flags start false, so the first check made while Rhino is in front always counts as
        /// a change and switches.
        /// </summary>
        private static bool _lastFocusInInputArea = false;
        private static bool _lastRhinoForeground = false;
        private static readonly uint _rhinoProcessId = (uint)Process.GetCurrentProcess().Id;
        /// <summary>
        /// Read once when the type is initialised; if it is zero, every SendMessage aimed at the
        /// Rhino window is skipped.
        /// </summary>
        private static IntPtr _rhinoMainWindowHandle = Process.GetCurrentProcess().MainWindowHandle;

        public AutoSwitchInputMethodCommand()
        {
            Instance = this;
        }

        public static AutoSwitchInputMethodCommand Instance { get; private set; }

        public override string EnglishName => "zysrf";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // A second start only reports that the loop is already running, so no second timer is
            // created.
            if (_isRunning)
            {
                RhinoApp.WriteLine("自动切换输入法已在运行中。");
                return Result.Success;
            }

            // Languages must be chosen before their handles are read from them.
            InitializeInputLanguages();
            GetKeyboardLayoutHandles();

            RhinoApp.WriteLine("自动切换输入法已启动（Rhino前台=英文/中文，其他程序=中文）。");

            // AutoReset makes the Elapsed event repeat every 200 ms until Stop.
            _timer = new Timer(200);
            _timer.Elapsed += OnTimerElapsed;
            _timer.AutoReset = true;
            _timer.Start();
            // The flag is set before the first check, so the loop counts as running from this
            // point.
            _isRunning = true;

            // Runs one check now so the layout is right without waiting for the first tick.
            CheckAndSwitch();

            return Result.Success;
        }

        private void InitializeInputLanguages()
        {
            // Later matches overwrite earlier ones: with zh-CN then zh-TW installed, zh-TW is
            // chosen, since any culture starting with "zh" qualifies.
            foreach (InputLanguage lang in InputLanguage.InstalledInputLanguages)
            {
                if (lang.Culture.Name == "en-US") _englishInputLanguage = lang;
                if (lang.Culture.Name == "zh-CN" || lang.Culture.Name.StartsWith("zh")) _chineseInputLanguage = lang;
            }
            // Without en-US, the first installed culture starting with "en", such as en-GB, is
            // used.
            if (_englishInputLanguage == null)
            {
                foreach (InputLanguage lang in InputLanguage.InstalledInputLanguages)
                {
                    if (lang.Culture.Name.StartsWith("en"))
                    {
                        _englishInputLanguage = lang;
                        break;
                    }
                }
            }
            // Only warns; the loop still starts and switches toward a missing language are
            // skipped.
            if (_chineseInputLanguage == null || _englishInputLanguage == null)
            {
                RhinoApp.WriteLine("警告：未能找到中文或英文输入法。");
            }
        }

        private void GetKeyboardLayoutHandles()
        {
            if (_englishInputLanguage != null) _englishHKL = _englishInputLanguage.Handle;
            if (_chineseInputLanguage != null) _chineseHKL = _chineseInputLanguage.Handle;
            if (_englishHKL == IntPtr.Zero || _chineseHKL == IntPtr.Zero)
            {
                 RhinoApp.WriteLine("警告：未能获取英文或中文输入法的键盘布局句柄 (HKL)。");
            }
        }

        /// <summary>
        /// Elapsed fires on a thread-pool thread, so the check is sent to the UI thread.
        /// </summary>
        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            RhinoApp.InvokeOnUiThread(new Action(CheckAndSwitch));
        }

        private void CheckAndSwitch()
        {
            IntPtr foregroundWindow = GetForegroundWindow();

            // 处理当前没有前台窗口的情况（Rhino被最小化或失去焦点到系统级窗口如任务栏）
            if (foregroundWindow == IntPtr.Zero)
            {
                // A switch happens only on the step from Rhino in front to no foreground window,
                // so repeated zero handles do nothing.
                if (_lastRhinoForeground) // 如果上次Rhino在前台，这次变为无前台
                {
                    RhinoApp.WriteLine("Rhino 失去焦点 (Handle 0) -> 切换到中文。");
                    SwitchToInputLanguage(_chineseInputLanguage, "中文 (Rhino失焦)");
                    _lastRhinoForeground = false; // 更新Rhino状态
                    _lastFocusInInputArea = false; // 没有Rhino，自然不在输入区
                }
                return; // 如果之前也没在Rhino，则不重复操作
            }

            // The foreground window counts as Rhino when its owning process is this process.
            GetWindowThreadProcessId(foregroundWindow, out uint foregroundProcessId);
            bool currentRhinoForeground = (foregroundProcessId == _rhinoProcessId);

            bool currentFocusInInputArea = false;
            // Focus is only tested inside Rhino; for any other program it stays false and Chinese
            // is chosen.
            if (currentRhinoForeground)
            {
                currentFocusInInputArea = IsInputAreaFocused();
            }

            // 仅当“Rhino是否在前台”或“Rhino内部是否在输入区”状态改变时才执行切换
            if (currentRhinoForeground != _lastRhinoForeground || currentFocusInInputArea != _lastFocusInInputArea)
            {
                // The new state is stored before switching because SwitchToInputLanguage reads
                // _lastRhinoForeground to pick its path.
                _lastRhinoForeground = currentRhinoForeground;
                _lastFocusInInputArea = currentFocusInInputArea;

                if (currentFocusInInputArea) // Rhino在前台，并且焦点在输入区
                {
                    SwitchToInputLanguage(_englishInputLanguage, "英文 (Rhino输入区)");
                    RhinoApp.WriteLine("Rhino 输入区 -> 切换到英文。");
                }
                else // 非Rhino在前台，或Rhino在前台但焦点不在输入区
                {
                    SwitchToInputLanguage(_chineseInputLanguage, "中文 (Rhino非输入区/离开Rhino)");
                    if (currentRhinoForeground)
                    {
                        RhinoApp.WriteLine("Rhino 非输入区 -> 切换到中文。");
                    }
                    else
                    {
                        RhinoApp.WriteLine("离开 Rhino -> 切换到中文。");
                    }
                }
            }
        }

        /// <summary>
        /// Maps the target language to its cached handle, then either sends the request to the
        /// current foreground window (leaving Rhino for Chinese) or sets the .NET property and
        /// confirms through the Rhino main window.
        /// </summary>
        private void SwitchToInputLanguage(InputLanguage targetLang, string langName)
        {
            if (targetLang == null) return;
            // Any target other than the chosen English language uses the Chinese handle.
            IntPtr hklToActivate = (targetLang == _englishInputLanguage) ? _englishHKL : _chineseHKL;
            if (hklToActivate == IntPtr.Zero) return;

            // 如果不是Rhino在前台（例如切换到其他程序），尝试通过SendMessage发送给当前前台窗口
            if (!_lastRhinoForeground && targetLang == _chineseInputLanguage) {
                // The foreground window is read again here, since it belongs to the program that
                // was just switched to.
                IntPtr currentFgWindow = GetForegroundWindow();
                if (currentFgWindow != IntPtr.Zero) {
                    SendMessage(currentFgWindow, WM_INPUTLANGCHANGEREQUEST, IntPtr.Zero, hklToActivate);
                    RhinoApp.WriteLine("向当前前台窗口发送切换中文消息。");
                }
                // 备用：也进行全局激活
                ActivateKeyboardLayout(hklToActivate, KLF_ACTIVATE | KLF_SETFORPROCESS);
            } else {
                // 常规切换：尝试修改.NET属性，并发送消息给Rhino主窗口
                // 如果是因为Rhino获得焦点而切换，或者在Rhino内部聚焦/失焦而切换
                try {
                    // Sets the .NET property first, then reads it back; a different handle means
                    // the change did not take and the Win32 call is used.
                    InputLanguage.CurrentInputLanguage = targetLang; // 尝试标准方式
                    // 验证是否成功，如果未成功或未完全反映，使用API强制
                    InputLanguage currentSystemLang = InputLanguage.CurrentInputLanguage;
                    if (currentSystemLang == null || currentSystemLang.Handle != hklToActivate) {
                        ActivateKeyboardLayout(hklToActivate, KLF_ACTIVATE | KLF_SETFORPROCESS);
                        if (_rhinoMainWindowHandle != IntPtr.Zero) {
                            SendMessage(_rhinoMainWindowHandle, WM_INPUTLANGCHANGEREQUEST, IntPtr.Zero, hklToActivate);
                        }
                    } else {
                         // 即使.NET API成功，也发送消息给Rhino主窗口以确保内部状态更新
                        if (_rhinoMainWindowHandle != IntPtr.Zero) {
                            SendMessage(_rhinoMainWindowHandle, WM_INPUTLANGCHANGEREQUEST, IntPtr.Zero, hklToActivate);
                        }
                    }
                    RhinoApp.WriteLine($"已切换到 {langName} 输入法。");
                } catch (Exception ex) {
                    RhinoApp.WriteLine($"切换 {langName} 失败: {ex.Message}");
                    try {
                        ActivateKeyboardLayout(hklToActivate, KLF_ACTIVATE | KLF_SETFORPROCESS);
                        if (_rhinoMainWindowHandle != IntPtr.Zero) {
                            SendMessage(_rhinoMainWindowHandle, WM_INPUTLANGCHANGEREQUEST, IntPtr.Zero, hklToActivate);
                        }
                        RhinoApp.WriteLine($"已通过 Windows API 切换到 {langName} (Fallback)。");
                    } catch { /* 忽略备用方案也失败的情况 */ }
                }
            }
        }

        /// <summary>
        /// Treats the standard edit and rich-edit classes, or any window inside a viewport, as an
        /// input area; on an exception it returns the last known value so no switch is triggered.
        /// </summary>
        private bool IsInputAreaFocused()
        {
            try
            {
                IntPtr focusHandle = GetFocus();
                if (focusHandle == IntPtr.Zero) return false;

                string className = GetWindowClassName(focusHandle);
                if (string.IsNullOrEmpty(className)) return false;

                // Exact class-name matches, ignoring case.
                if (className.Equals("RichEdit20W", StringComparison.OrdinalIgnoreCase) ||
                    className.Equals("RichEdit50W", StringComparison.OrdinalIgnoreCase) ||
                    className.Equals("Edit", StringComparison.OrdinalIgnoreCase))
                    return true;

                // 检查Focus句柄本身或其父级是否是Rhino视口
                if (IsWindowPartOfViewport(focusHandle, className)) return true;

                return false;
            }
            catch { return _lastFocusInInputArea; }
        }

        /// <summary>
        /// The focused window itself matches on RhinoView or MDIClient, while its ancestors also
        /// match any class containing "Viewport".
        /// </summary>
        private bool IsWindowPartOfViewport(IntPtr hWnd, string initialClassName)
        {
            // RhinoViewport通常是类名，或者包含"RhinoView"字样
            if (initialClassName.IndexOf("RhinoView", StringComparison.OrdinalIgnoreCase) >= 0 || 
                initialClassName.IndexOf("RhinoViewport", StringComparison.OrdinalIgnoreCase) >= 0 ||
                initialClassName.Equals("MDIClient", StringComparison.OrdinalIgnoreCase)) // MDI Client也应视为视口区域
                return true;

            IntPtr currentHwnd = GetParent(hWnd);
            int levels = 0; // 防止无限循环，向上查找最多10级

            // levels runs 0 to 9 before the test fails, so at most 10 ancestors are checked.
            while (currentHwnd != IntPtr.Zero && levels++ < 10)
            {
                string className = GetWindowClassName(currentHwnd);
                // A parent whose class name cannot be read ends the walk with false.
                if (string.IsNullOrEmpty(className)) break;

                if (className.IndexOf("RhinoView", StringComparison.OrdinalIgnoreCase) >= 0 || 
                    className.IndexOf("RhinoViewport", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    className.Equals("MDIClient", StringComparison.OrdinalIgnoreCase) ||
                    className.IndexOf("Viewport", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                
                currentHwnd = GetParent(currentHwnd);
            }
            return false;
        }

        private string GetWindowClassName(IntPtr hWnd)
        {
            // A 256-character buffer; GetClassName returns 0 on failure, which yields null.
            StringBuilder className = new StringBuilder(256);
            if (GetClassName(hWnd, className, className.Capacity) != 0)
                return className.ToString();
            return null;
        }

        /// <summary>
        /// Can be called when nothing is running, since a null timer is skipped.
        /// </summary>
        public static void Stop()
        {
            if (_timer != null)
            {
                _timer.Stop(); _timer.Dispose(); _timer = null;
            }
            _isRunning = false;
            // Clearing the remembered state means the next start's first check inside Rhino is
            // seen as a change.
            _lastFocusInInputArea = false;
            _lastRhinoForeground = false;

            RhinoApp.WriteLine("自动切换输入法已停止。");
        }

        public void Cleanup()
        {
            // Same as Stop.
            Stop();
        }
    }
}
