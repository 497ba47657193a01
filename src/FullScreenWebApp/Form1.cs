/*
 * Shows a web page in a borderless, always-on-top window that fills one chosen screen, with a
 * nearly invisible overlay form on top whose clicks open a screen-selection menu. The constructor
 * builds the WebView2 control and loads the saved screen index and offsets from a JSON file beside
 * the executable. It then creates the tray and screen menus and the auto-close timer, and starts
 * the asynchronous WebView2 setup. That setup positions the window and, one second later, creates
 * the overlay. Screen changes from either menu go through ChangeScreen, which saves the settings
 * and moves both forms; a user close only hides the window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Configuration;
using System.Runtime.InteropServices;

namespace FullScreenWebApp
{
    public partial class Form1 : Form
    {
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;
        /// <summary>
        /// Full path of screen_settings.json in the startup folder; it is read once in the
        /// constructor and rewritten by SaveSettings.
        /// </summary>
        private string settingsPath;
        /// <summary>
        /// Holds ScreenIndex, OffsetX and OffsetY; ConfigureWindowPosition reads them and may reset
        /// ScreenIndex to 0, and ChangeScreen overwrites all three.
        /// </summary>
        private AppSettings settings;
        /// <summary>
        /// Lists each screen plus an info line and an exit item; its items are rebuilt before every
        /// show and after each screen change.
        /// </summary>
        private ContextMenuStrip screenMenu;
        /// <summary>
        /// Stays null until CreateOverlayWindow runs, about a second after WebView2 setup, so every
        /// use checks it for null and disposal first.
        /// </summary>
        private Form overlayForm;
        /// <summary>
        /// Checked by the overlay click handler before it opens the screen menu; the screen menu's
        /// Closed handler sets it back to false.
        /// </summary>
        private bool isMenuVisible = false;
        /// <summary>
        /// Started by ShowScreenMenu; stopped when the menu closes, on exit and when the form
        /// closes.
        /// </summary>
        private System.Windows.Forms.Timer menuAutoCloseTimer; // Таймер для авто-закрытия меню

        // Константы для прозрачного окна
        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// Marks a window as layered, which SetLayeredWindowAttributes needs before it can apply an
        /// alpha value.
        /// </summary>
        private const int WS_EX_LAYERED = 0x00080000;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        /// <summary>
        /// Tells SetLayeredWindowAttributes to use its bAlpha argument and ignore crKey.
        /// </summary>
        private const uint LWA_ALPHA = 0x00000002;

        /// <summary>
        /// These user32 imports are used in CreateOverlayWindow to add the layered bit to the
        /// overlay's extended style and set its alpha.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetLayeredWindowAttributes")]
        private static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint crKey, byte bAlpha, uint dwFlags);

        /// <summary>
        /// Settings are loaded before anything reads them, and the WebView2 control exists before
        /// InitializeWebView binds it. The timer is created after the screen menu, which is enough
        /// because the menu's Closed handler only runs once the menu has been shown.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            // Adds the WebView2 control in code; the designer's InitializeComponent only creates
            // the container and sets the size and caption.
            InitializeComponentManual();

            // Инициализация путей и настроек
            settingsPath = Path.Combine(Application.StartupPath, "screen_settings.json");
            LoadSettings();

            InitializeTrayIcon();
            InitializeScreenMenu();
            InitializeAutoCloseTimer(); // Инициализация таймера

            // Обработчики событий для обновления позиций
            this.ResizeEnd += (s, e) => UpdateOverlayPosition();
            // Moving or resizing the main form drags the overlay along, so it keeps covering the
            // same bounds.
            this.LocationChanged += (s, e) => UpdateOverlayPosition();
            
            // Обработчик изменения конфигурации экранов
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += (s, e) =>
            {
                // Invoke runs the repositioning on the form's thread, whatever thread raises the
                // event.
                this.Invoke(new Action(() =>
                {
                    // If the saved screen disappeared with this change, ConfigureWindowPosition
                    // falls back to the primary screen.
                    ConfigureWindowPosition();
                    UpdateOverlayPosition();
                }));
            };

            // This method is async void, so the constructor returns before WebView2 is ready; its
            // errors are handled inside the method.
            InitializeWebView();
        }

        /// <summary>
        /// ShowScreenMenu starts this timer each time the menu opens.
        /// </summary>
        private void InitializeAutoCloseTimer()
        {
            menuAutoCloseTimer = new System.Windows.Forms.Timer();
            menuAutoCloseTimer.Interval = 15000; // 15 секунд в миллисекундах
            // A WinForms timer ticks on the UI thread. Closing the menu here also raises its
            // Closed handler, which resets isMenuVisible and stops the timer as well.
            menuAutoCloseTimer.Tick += (s, e) =>
            {
                if (screenMenu.Visible)
                {
                    this.Invoke(new Action(() =>
                    {
                        screenMenu.Close();
                        menuAutoCloseTimer.Stop();
                        Console.WriteLine("Меню автоматически закрыто по таймеру");
                    }));
                }
            };
        }

        /// <summary>
        /// Properties are set between BeginInit/EndInit and SuspendLayout/ResumeLayout, so they are
        /// applied together before the control takes part in layout.
        /// </summary>
        private void InitializeComponentManual()
        {
            this.webView21 = new Microsoft.Web.WebView2.WinForms.WebView2();
            ((System.ComponentModel.ISupportInitialize)(this.webView21)).BeginInit();
            this.SuspendLayout();

            // webView21
            this.webView21.CreationProperties = null;
            this.webView21.DefaultBackgroundColor = System.Drawing.Color.White;
            // Dock Fill makes the page follow the form's size; ConfigureWindowPosition later sets
            // that size to the full screen bounds, replacing 800x450.
            this.webView21.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webView21.Location = new System.Drawing.Point(0, 0);
            this.webView21.Name = "webView21";
            this.webView21.Size = new System.Drawing.Size(800, 450);
            this.webView21.TabIndex = 0;
            this.webView21.ZoomFactor = 1D;

            // Form1
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.webView21);
            this.Name = "Form1";
            this.Text = "Дисплей покупателя";

            ((System.ComponentModel.ISupportInitialize)(this.webView21)).EndInit();
            this.ResumeLayout(false);
        }

        private void LoadSettings()
        {
            settings = AppSettings.Load(settingsPath);
        }

        /// <summary>
        /// Writes the current settings back to the same JSON file; it is called whenever the screen
        /// index changes or is reset.
        /// </summary>
        private void SaveSettings()
        {
            settings.Save(settingsPath);
        }

        /// <summary>
        /// Creates a WebView2 environment whose user data lives in WebView2Cache under the startup
        /// folder and binds it to the control. It then loads the page, positions the window and
        /// schedules the overlay. Any failure shows an error that mentions the WebView2 Runtime and
        /// exits the application.
        /// </summary>
        private async void InitializeWebView()
        {
            try
            {
                CoreWebView2EnvironmentOptions options = null;
                // A null browser folder makes WebView2 use the installed runtime.
                var env = await CoreWebView2Environment.CreateAsync(
                    null,
                    Path.Combine(Application.StartupPath, "WebView2Cache"),
                    options);

                // CoreWebView2 can only be used after this await, so the settings change and the
                // Source assignment must follow it.
                await webView21.EnsureCoreWebView2Async(env);

                // Настройки для удаленного сервера
                webView21.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

                // Загрузка URL из конфигурации
                string url = ConfigurationManager.AppSettings["Url"] ?? "http://127.0.0.1/cd/receipt?adv=1&receipt=1";

                // The Url key from the application configuration is used when present; otherwise
                // the local fallback address is loaded.
                webView21.Source = new Uri(url);

                // Логирование результата загрузки
                webView21.NavigationCompleted += (s, e) =>
                {
                    Console.WriteLine($"Загружено: {webView21.Source} (Success: {e.IsSuccess})");
                };

                // Runs only after the page is bound, so the window takes its screen bounds at this
                // point.
                ConfigureWindowPosition();

                // Создаем overlay окно после загрузки WebView2
                System.Threading.Timer timer = null;
                // One-shot threading timer: it is due after 1000 ms and its period is Infinite, so
                // it fires once. The callback runs on a pool thread, so the overlay is built
                // through Invoke on the UI thread, and the timer is disposed there.
                timer = new System.Threading.Timer((state) =>
                {
                    this.Invoke(new Action(() =>
                    {
                        CreateOverlayWindow();
                        timer?.Dispose();
                    }));
                }, null, 1000, Timeout.Infinite);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка инициализации WebView2: {ex.Message}\n\nУбедитесь, что установлен WebView2 Runtime.", "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
            }
        }

        /// <summary>
        /// Makes the form borderless, hidden from the taskbar and topmost, covering the saved
        /// screen's full bounds shifted by OffsetX/OffsetY. Example: a 1920x1080 screen at X=1920,
        /// Y=0 with offsets 0 gives Location (1920,0) and Size 1920x1080.
        /// </summary>
        private void ConfigureWindowPosition()
        {
            // Полноэкранный режим
            this.ShowInTaskbar = false;
            this.FormBorderStyle = FormBorderStyle.None;
            // Normal state keeps the assigned Location and Size in effect; a maximized form would
            // not use them.
            this.WindowState = FormWindowState.Normal;

            // Проверяем, существует ли выбранный экран
            if (Screen.AllScreens.Length > settings.ScreenIndex)
            {
                // With two screens, index 1 passes the check and index 2 falls to the else branch.
                Screen targetScreen = Screen.AllScreens[settings.ScreenIndex];
                this.Location = new Point(
                    targetScreen.Bounds.X + settings.OffsetX,
                    targetScreen.Bounds.Y + settings.OffsetY);
                // Bounds is used rather than WorkingArea, so the area under the taskbar is covered
                // too.
                this.Size = new Size(targetScreen.Bounds.Width, targetScreen.Bounds.Height);
            }
            else
            {
                // Если экрана нет, сбрасываем на первый
                settings.ScreenIndex = 0;
                // The offsets are kept and applied to the primary screen, and the reset index is
                // saved below.
                Screen primaryScreen = Screen.PrimaryScreen;
                this.Location = new Point(
                    primaryScreen.Bounds.X + settings.OffsetX,
                    primaryScreen.Bounds.Y + settings.OffsetY);
                this.Size = new Size(primaryScreen.Bounds.Width, primaryScreen.Bounds.Height);
                SaveSettings();
            }

            this.TopMost = true;
        }

        /// <summary>
        /// Builds a borderless topmost form exactly over the main window and makes it nearly
        /// invisible. Its Click opens the screen menu and its closing closes the main form.
        /// </summary>
        private void CreateOverlayWindow()
        {
            // Создаем невидимое overlay окно для перехвата кликов
            try
            {
                overlayForm = new Form();
                overlayForm.FormBorderStyle = FormBorderStyle.None;
                overlayForm.ShowInTaskbar = false;
                overlayForm.TopMost = true;
                overlayForm.ControlBox = false;
                overlayForm.Text = "";
                overlayForm.StartPosition = FormStartPosition.Manual;

                // Устанавливаем размер и позицию overlay окна
                overlayForm.Bounds = this.Bounds;
                overlayForm.BackColor = Color.Black;  // Черный фон для overlay
                overlayForm.TransparencyKey = Color.Black;  // Делаем черный цвет прозрачным
                // Opacity and TransparencyKey are set first; the SetLayeredWindowAttributes call
                // below then sets the alpha directly on the handle.
                overlayForm.Opacity = 0.01;  // Очень почти прозрачно (минимально видимо)

                // Устанавливаем layered window для почти полной прозрачности
                IntPtr hwnd = overlayForm.Handle;
                // Reading Handle creates the window, so its style can change before Show. The
                // current extended style is read and only the layered bit is added, so other bits
                // are kept.
                int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
                SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_LAYERED);
                // crKey 0 has no effect because only LWA_ALPHA is passed.
                SetLayeredWindowAttributes(hwnd, 0, 1, LWA_ALPHA);  // Почти прозрачно (1/255)

                // Обработчик клика по overlay - открывает меню
                overlayForm.Click += (s, e) =>
                {
                    if (!isMenuVisible)
                    {
                        ShowScreenMenu();
                    }
                };

                // Обработчик закрытия overlay
                overlayForm.FormClosed += (s, e) =>
                {
                    // Closing the overlay also closes the main form unless it is already disposed;
                    // the main form's OnFormClosed closes the overlay in turn, and both sides
                    // check IsDisposed.
                    if (!this.IsDisposed)
                    {
                        this.Close();
                    }
                };

                // Показываем overlay
                overlayForm.Show(this);
                // Show(this) makes the main form the overlay's owner, so the overlay stays above
                // it; BringToFront raises it again.
                overlayForm.BringToFront();

                Console.WriteLine("Overlay окно создано");
            }
            catch (Exception ex)
            {
                // A failure here is only a warning: the page keeps running, but clicks on it
                // cannot open the screen menu.
                MessageBox.Show($"Ошибка создания overlay окна: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Skipped before the overlay exists and while the main form is hidden, so a hidden display
        /// does not bring the overlay back.
        /// </summary>
        private void UpdateOverlayPosition()
        {
            if (overlayForm != null && !overlayForm.IsDisposed && this.Visible)
            {
                overlayForm.Bounds = this.Bounds;
                // TopMost is set again because the main form is also topmost and may come forward
                // after a move.
                overlayForm.TopMost = true;
                overlayForm.BringToFront();
            }
        }

        /// <summary>
        /// Right-clicking the tray icon opens this menu through its ContextMenuStrip property, and
        /// the MouseClick handler below opens it for a left click.
        /// </summary>
        private void InitializeTrayIcon()
        {
            // ВАЖНО: Обычное контекстное меню из трея (правый клик)
            trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("Показать/Скрыть", null, (s, e) => ToggleVisibility());
            // This item shows the screen menu at the cursor instead of centering it on the
            // display.
            trayMenu.Items.Add("Сменить экран", null, (s, e) => ShowScreenMenu(true)); // true = открыто из трея
            // A single dash is added as a separator.
            trayMenu.Items.Add("-");
            trayMenu.Items.Add("Выход", null, OnExitClick);

            // Попробуем загрузить иконку из файла, если его нет - используем стандартную
            Icon trayIconResource = this.Icon;

            // A favicon.ico beside the executable replaces the form's icon; a missing or
            // unreadable file leaves the form's icon in place.
            string iconPath = Path.Combine(Application.StartupPath, "favicon.ico");
            if (File.Exists(iconPath))
            {
                try
                {
                    trayIconResource = new Icon(iconPath);
                }
                catch
                {
                    // Если файл иконки поврежден, используем стандартную иконку формы
                }
            }

            trayIcon = new NotifyIcon()
            {
                Icon = trayIconResource,
                Text = "Дисплей покупателя",
                ContextMenuStrip = trayMenu,
                Visible = true
            };

            // Левый клик по иконке в системном трее - показать контекстное меню
            trayIcon.MouseClick += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    trayMenu.Show(Cursor.Position);
                }
            };
        }

        /// <summary>
        /// The screen menu is opened by an overlay click or by the tray's screen item; closing it
        /// stops the auto-close timer and raises the overlay again.
        /// </summary>
        private void InitializeScreenMenu()
        {
            // ВАЖНО: Это меню для клика по экрану (overlay), а НЕ для правого клика
            screenMenu = new ContextMenuStrip();

            // Обработчик закрытия меню
            screenMenu.Closed += (s, e) =>
            {
                isMenuVisible = false;
                menuAutoCloseTimer.Stop(); // Останавливаем таймер при закрытии
                // Возвращаем фокус на overlay
                if (overlayForm != null && !overlayForm.IsDisposed)
                {
                    overlayForm.BringToFront();
                }
            };

            // Инициализируем пункты экранов
            UpdateScreenMenuItems();
        }

        /// <summary>
        /// Rebuilds the menu from the current Screen.AllScreens: one item per screen, with the
        /// saved index checked and bold, then the info line and the exit item. Example: with two
        /// 1920x1080 and 1280x1024 screens, the second being primary, the items read "Экран 1
        /// (1920×1080)" and "Экран 2 (1280×1024) [Основной]".
        /// </summary>
        private void UpdateScreenMenuItems()
        {
            // The old items and the fonts made for them below are disposed, so rebuilding on every
            // show does not pile up GDI objects; items without their own font use the menu's.
            var oldItems = new ToolStripItem[screenMenu.Items.Count];
            screenMenu.Items.CopyTo(oldItems, 0);
            // Fonts are collected before Clear and Dispose, while each item's font can still be
            // read; an item that uses the menu's own font gives null here.
            var oldFonts = Array.ConvertAll(oldItems, item => item.Font == screenMenu.Font ? null : item.Font);
            screenMenu.Items.Clear();
            foreach (var item in oldItems) item.Dispose();
            foreach (var font in oldFonts) font?.Dispose();

            // Добавляем пункты для всех доступных экранов
            for (int i = 0; i < Screen.AllScreens.Length; i++)
            {
                var screen = Screen.AllScreens[i];
                string screenName = $"Экран {i + 1} ({screen.Bounds.Width}×{screen.Bounds.Height})";
                if (screen.Primary) screenName += " [Основной]";

                int screenIndex = i; // Сохраняем значение в замыкании
                ToolStripMenuItem menuItem = new ToolStripMenuItem(screenName, null, (s, e) =>
                {
                    Console.WriteLine($"Выбран экран {screenIndex}");
                    ChangeScreen(screenIndex);
                })
                {
                    // If ScreenIndex does not match any current screen, no item is checked.
                    Checked = (i == settings.ScreenIndex),
                    Font = i == settings.ScreenIndex ?
                        new Font("Segoe UI", 9, FontStyle.Bold) :
                        new Font("Segoe UI", 9),
                    Tag = i // Сохраняем индекс в Tag для идентификации
                };

                screenMenu.Items.Add(menuItem);
            }

            // Добавляем разделитель и информацию
            screenMenu.Items.Add(new ToolStripSeparator());
            var infoItem = new ToolStripMenuItem("Авто-закрытие через 15 сек")
            {
                Enabled = false,
                Font = new Font("Segoe UI", 8, FontStyle.Italic)
            };
            screenMenu.Items.Add(infoItem);
            screenMenu.Items.Add(new ToolStripSeparator());
            var exitItem = new ToolStripMenuItem("Выход из приложения", null, (s, e) => OnExitClick(s, e));
            screenMenu.Items.Add(exitItem);
        }

        /// <summary>
        /// Checks the index against the current screens and stores it with both offsets reset to
        /// zero. It then saves, moves the window and overlay, and rebuilds the menu to move the
        /// check mark. Finally it closes the menu and shows a two-second balloon. An out-of-range
        /// index is only logged.
        /// </summary>
        private void ChangeScreen(int screenIndex)
        {
            Console.WriteLine($"ChangeScreen вызван с индексом: {screenIndex}");

            if (screenIndex >= 0 && screenIndex < Screen.AllScreens.Length)
            {
                try
                {
                    // Обновляем настройки
                    settings.ScreenIndex = screenIndex;
                    settings.OffsetX = 0; // Сбрасываем смещение при переходе на другой экран
                    settings.OffsetY = 0;
                    // Saved before repositioning, so the choice is kept even if a later step
                    // throws into the catch below.
                    SaveSettings();

                    Console.WriteLine($"Настройки сохранены: экран {screenIndex}");

                    // Применяем изменения
                    ConfigureWindowPosition();
                    UpdateOverlayPosition();
                    UpdateScreenMenuItems();

                    // Закрываем меню, если оно открыто
                    if (screenMenu.Visible)
                    {
                        // Closing raises the menu's Closed handler, which stops the auto-close
                        // timer.
                        screenMenu.Close();
                    }

                    // Показываем уведомление о смене экрана
                    trayIcon.ShowBalloonTip(2000, "Экран изменен",
                        $"Приложение перемещено на экран {screenIndex + 1}",
                        ToolTipIcon.Info);

                    Console.WriteLine($"Экран успешно изменен на {screenIndex}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Ошибка при смене экрана: {ex.Message}");
                    MessageBox.Show($"Ошибка при смене экрана: {ex.Message}", "Ошибка",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                Console.WriteLine($"Неверный индекс экрана: {screenIndex}");
            }
        }

        /// <summary>
        /// Rebuilds the items and shows the menu at the cursor when called from the tray, or
        /// centered on the display otherwise; then starts the 15-second auto-close timer.
        /// </summary>
        private void ShowScreenMenu(bool fromTray = false)
        {
            // Обновляем меню перед показом
            UpdateScreenMenuItems();

            if (fromTray)
            {
                // Если меню вызвано из трея, показываем у курсора мыши
                Point mousePos = Cursor.Position;
                // WorkingArea excludes the taskbar, so the clamped menu stays above it.
                Rectangle screen = Screen.FromPoint(mousePos).WorkingArea;

                // Рассчитываем позицию так, чтобы меню не выходило за пределы экрана
                int menuX = mousePos.X;
                // Example: working area right edge 1920, cursor X 1850, menu 200 wide; 1850+200 >
                // 1920, so X becomes 1920-200-5 = 1715.
                int menuY = mousePos.Y;

                // Корректируем позицию по X
                if (menuX + screenMenu.Width > screen.Right)
                    menuX = screen.Right - screenMenu.Width - 5;

                // Корректируем позицию по Y
                if (menuY + screenMenu.Height > screen.Bottom)
                    menuY = screen.Bottom - screenMenu.Height - 5;

                // Убеждаемся, что не выходим за левую/верхнюю границу
                if (menuX < screen.Left) menuX = screen.Left + 5;
                if (menuY < screen.Top) menuY = screen.Top + 5;

                screenMenu.Show(menuX, menuY);
                Console.WriteLine($"Меню показано у курсора: {mousePos}");
            }
            else
            {
                // Если меню вызвано с overlay, показываем в центре формы
                int menuX = this.Left + (this.Width / 2) - (screenMenu.Width / 2);
                // Example: a form at Left 1920, 1920 wide, with a menu 200 wide gives X =
                // 1920+960-100 = 2780.
                int menuY = this.Top + (this.Height / 2) - (screenMenu.Height / 2);

                screenMenu.Show(menuX, menuY);
                Console.WriteLine($"Меню показано в центре экрана: {menuX}, {menuY}");
            }

            // Запускаем таймер авто-закрытия меню (15 секунд)
            menuAutoCloseTimer.Start();
            Console.WriteLine("Таймер авто-закрытия меню запущен (15 сек)");
        }

        /// <summary>
        /// Flips the main form's visibility and keeps the overlay in step: it is shown again over
        /// the form's current bounds, or hidden along with the form.
        /// </summary>
        private void ToggleVisibility()
        {
            this.Visible = !this.Visible;

            if (this.Visible)
            {
                this.WindowState = FormWindowState.Normal;
                this.BringToFront();
                if (overlayForm != null && !overlayForm.IsDisposed)
                {
                    overlayForm.Bounds = this.Bounds;
                    overlayForm.Show();
                    overlayForm.BringToFront();
                }
            }
            else
            {
                if (overlayForm != null && !overlayForm.IsDisposed)
                {
                    overlayForm.Hide();
                }
            }
        }

        /// <summary>
        /// Hides the tray icon first so it does not stay in the notification area after exit, then
        /// stops the timer, closes the overlay and ends the message loop.
        /// </summary>
        private void OnExitClick(object sender, EventArgs e)
        {
            trayIcon.Visible = false;
            menuAutoCloseTimer.Stop(); // Останавливаем таймер

            if (overlayForm != null && !overlayForm.IsDisposed)
            {
                // Closing the overlay runs its FormClosed handler, which also closes the main
                // form.
                overlayForm.Close();
            }

            Application.Exit();
        }

        /// <summary>
        /// A user-initiated close is cancelled and only hides the window, so the app keeps running
        /// from the tray; other close reasons go through.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
                if (overlayForm != null && !overlayForm.IsDisposed)
                {
                    // Hidden with the display, as in ToggleVisibility, so it does not catch clicks
                    // over other windows.
                    overlayForm.Hide();
                }
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Runs once the form really closes; it stops the timer and closes the overlay so the
        /// overlay does not outlive the display.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            menuAutoCloseTimer.Stop(); // Останавливаем таймер при закрытии формы
            if (overlayForm != null && !overlayForm.IsDisposed)
            {
                overlayForm.Close();
            }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// A context-menu request on the window opens the tray menu at the cursor; the message is
        /// still passed on to the base handler.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // Перехватываем сообщение контекстного меню окна и показываем меню трея
            if (m.Msg == 0x7B) // WM_CONTEXTMENU = 0x7B
            {
                trayMenu.Show(Cursor.Position);
            }
            base.WndProc(ref m);
        }
    }
}
