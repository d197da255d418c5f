/*
 * Hosts a studio web app in an embedded WebView2 browser and layers a second browser surface, the
 * section, over it for pages the studio hands off, such as account pages. LoadStudio creates one
 * browser environment, connects, and loads the main view. Configure then routes every navigation,
 * popup and download on a surface through host checks. OpenPage decides whether a target stays in
 * place, opens a section or goes to the system browser, and QueueReturn and ReturnToStudio remove
 * the section. Handlers recheck the section and accountSection fields because callbacks can arrive
 * after a section was replaced.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace Evtatia;

internal sealed class StudioWindow : StudioFrame {
	private readonly Microsoft.Web.WebView2.WinForms.WebView2 view;
	private readonly Label status;
	/// <summary>
	/// Created once in LoadStudio and reused for every section surface, so all surfaces share one
	/// profile and its cookies.
	/// </summary>
	private CoreWebView2Environment environment;
	/// <summary>
	/// Holds only the scheme, host and port of the studio address. It is null until LoadStudio
	/// connects, and SameHost must not run before that.
	/// </summary>
	private Uri home;
	private IntPtr taskbarWindow;
	/// <summary>
	/// Null while only the main view shows. accountSection is true only while the section shows
	/// account-site pages.
	/// </summary>
	private Microsoft.Web.WebView2.WinForms.WebView2 section;
	private bool accountSection;

	public StudioWindow() {
		view = new Microsoft.Web.WebView2.WinForms.WebView2();
		status = new Label();
		Text = "EVTATIA";
		BackColor = Color.FromArgb(0x0c, 0x0e, 0x13);
		ForeColor = Color.White;
		Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
		StartPosition = FormStartPosition.CenterScreen;
		Size = new Size(1250, 840);
		MinimumSize = new Size(440, 400);
		AutoScaleMode = AutoScaleMode.Dpi;
		status.Text = "Открываем студию…";
		status.TextAlign = ContentAlignment.MiddleCenter;
		status.Dock = DockStyle.Fill;
		view.DefaultBackgroundColor = BackColor;
		view.Dock = DockStyle.Fill;
		Controls.Add(view);
		Controls.Add(status);
		// Loading starts once the window is visible. LoadStudio catches its own failures, so this
		// async handler does not throw.
		Shown += async (_, _) => {
			await LoadStudio();
		};
	}

	protected override void OnHandleCreated(EventArgs e) {
		base.OnHandleCreated(e);
		// Kept so OnHandleDestroyed can undo the icon setting with the same handle.
		taskbarWindow = Handle;
		ShortcutIdentity.WindowIcon(taskbarWindow, true);
	}

	protected override void OnHandleDestroyed(EventArgs e) {
		if (taskbarWindow != IntPtr.Zero) ShortcutIdentity.WindowIcon(taskbarWindow, false);
		taskbarWindow = IntPtr.Zero;
		base.OnHandleDestroyed(e);
	}

	private async Task LoadStudio() {
		try {
			// WebView2Loader.dll is selected explicitly before the first environment creation.
			CoreWebView2Environment.SetLoaderDllFolderPath(Studio.Install);
			// The loader folder must be set before this first environment creation.
			environment = await CoreWebView2Environment.CreateAsync(null, Studio.Profile, null);
			var studioUri = await Studio.Connect();
			// The window may close during any await, so each await is followed by a disposal
			// check.
			if (IsDisposed) return;
			home = new Uri(studioUri.GetLeftPart(UriPartial.Authority));
			await view.EnsureCoreWebView2Async(environment);
			if (IsDisposed) return;
			Configure(view);
			view.CoreWebView2.WebResourceResponseReceived += OnStudioResponse;
			view.CoreWebView2.NavigationCompleted += (_, _) => {
				// Hides the loading label only when no section covers the view.
				if (section is null) status.Visible = false;
			};
			view.CoreWebView2.Navigate(studioUri.AbsoluteUri);
		} catch (WebView2RuntimeNotFoundException) {
			status.Text = "Установите Microsoft Edge WebView2 Runtime и откройте EVTATIA снова.";
			if (!IsDisposed && MessageBox.Show(this, "Для работы нужен Microsoft Edge WebView2. Открыть страницу установки Microsoft?", "EVTATIA", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
				OpenOutside(new Uri("https://developer.microsoft.com/microsoft-edge/webview2/"));
		} catch {
			if (!IsDisposed) status.Text = "Не удалось запустить студию. Проверьте доступ к папке данных и установку Microsoft WebView2.";
		}
	}

	private void UpdateCaption(Microsoft.Web.WebView2.WinForms.WebView2 surface, Uri uri) {
		// Only the frontmost surface updates the caption: the section if one exists, otherwise the
		// main view.
		if (surface != (section ?? view) || uri is null || !uri.IsAbsoluteUri) return;
		var account = surface == section && accountSection;
		if (account ? !AccountSite(uri) : home == null || !SameHost(uri)) return;
		if (!account && surface == section) {
			SetCaptionSection("Просмотр");
			return;
		}
		if (account && uri.AbsolutePath == "/admin") {
			SetCaptionSection("Управление");
			return;
		}
		if (account && uri.AbsolutePath == "/_desktop/authorize") {
			SetCaptionSection("Вход");
			return;
		}
		// Tracing "#projects/42?x=1": the route is "projects/42?x=1", the page is "projects", and
		// the caption becomes "Проекты". Unknown pages fall back to the account or studio caption.
		var route = uri.Fragment.TrimStart('#');
		var page = route.Split('/', '?')[0];
		SetCaptionSection(page switch {
			"home" => "Главная",
			"factory" => "Монтаж",
			"projects" => "Проекты",
			"templates" => "Шаблоны",
			"discovery" => "Что нарезать",
			"news" => "Новости",
			"media" => "Медиатека",
			"favorites" => "Избранное",
			"tools" => "Инструменты",
			"history" => "Очередь",
			"settings" => "Настройки",
			"admin" => "Управление",
			"account" => "Аккаунт",
			_ => account ? "Аккаунт" : "Студия"
		});
	}

	private void Configure(Microsoft.Web.WebView2.WinForms.WebView2 surface) {
		var core = surface.CoreWebView2;
		// Each surface is captured by its handlers, so every event knows which surface raised it.
		core.SourceChanged += (_, _) => { if (Uri.TryCreate(core.Source, UriKind.Absolute, out var current)) UpdateCaption(surface, current); };
		core.Settings.AreHostObjectsAllowed = false;
		core.Settings.IsWebMessageEnabled = false;
		core.Settings.AreDevToolsEnabled = false;
		core.Settings.IsStatusBarEnabled = false;
		core.Settings.IsPasswordAutosaveEnabled = false;
		core.NewWindowRequested += (_, e) => {
			// The UI never creates new app windows; only user-initiated outside links leave the app.
			e.Handled = true;
			if (e.IsUserInitiated && Uri.TryCreate(e.Uri, UriKind.Absolute, out var target))
				OpenPage(surface, target);
		};
		core.NavigationStarting += (_, e) => {
			if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var target)) {
				// The main view and non-account sections may stay on the studio host, and account
				// sections may stay on the account site. Other navigations are cancelled and, only
				// when the user clicked and there was no redirect, passed to OpenPage.
				if ((surface == view || !accountSection) ? SameHost(target) : AccountSite(target)) return;
				e.Cancel = true;
				if (e.IsUserInitiated && !e.IsRedirected) OpenPage(surface, target);
			} else {
				e.Cancel = true;
			}
		};
		core.LaunchingExternalUriScheme += (_, e) => e.Cancel = true;
		core.DownloadStarting += (_, e) => OnDownload(surface, e);
	}

	/// <summary>
	/// Scheme, host and port must all match, and user info is rejected. For example, port 5001
	/// fails against a home address on port 5000.
	/// </summary>
	private bool SameHost(Uri uri) => uri.Scheme == home.Scheme && uri.Host == home.Host &&
		uri.Port == home.Port && uri.UserInfo.Length == 0;

	/// <summary>
	/// Accepts only https on the default port.
	/// </summary>
	private static bool AccountSite(Uri uri) => uri.Scheme == "https" &&
		uri.Host == "studio-account.example" && uri.IsDefaultPort && uri.UserInfo.Length == 0;

	/// <summary>
	/// Runs only for the main view. A successful logout POST closes any section and removes two
	/// account-site cookies from the shared cookie manager, so later sections start without that
	/// session.
	/// </summary>
	private void OnStudioResponse(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e) {
		if (e.Request.Method != "POST" || e.Response.StatusCode != 200 ||
			!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var target) ||
			!SameHost(target) || target.AbsolutePath != "/_desktop/auth/logout") return;
		if (section is not null) QueueReturn(section);
		var manager = view.CoreWebView2.CookieManager;
		manager.DeleteCookies("__Host-evtatia_session", "https://studio-account.example/");
		manager.DeleteCookies("factory_session", "https://studio-account.example/api/state");
	}

	private void OpenOutside(Uri uri) {
		// Only https links without user info and not on loopback reach the shell. Anything else is
		// dropped silently.
		if (uri.Scheme == "https" && uri.UserInfo.Length == 0 && !uri.IsLoopback) {
			try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
			catch { MessageBox.Show(this, "Не удалось открыть ссылку.", "EVTATIA"); }
		}
	}

	private void OpenPage(Microsoft.Web.WebView2.WinForms.WebView2 source, Uri target) {
		// While a section is open the main view cannot open pages, and surfaces that are no longer
		// current are ignored.
		if ((source == view && section is not null) || (source != view && source != section)) return;
		var sourceAccount = source == section && accountSection;
		if (SameHost(target)) {
			if (sourceAccount) return;
		}
		if (!AccountSite(target) && !SameHost(target)) {
			OpenOutside(target);
			return;
		}
		// A section whose current kind matches the target navigates in place. For example, a
		// non-account section opening a studio-host page gives false equal to false. Any other
		// combination replaces the section with a new one.
		if (source == section && accountSection == AccountSite(target)) {
			source.CoreWebView2.Navigate(target.AbsoluteUri);
			return;
		}
		// Deferred out of the WebView2 event, so state is checked again before opening.
		BeginInvoke(() => {
			if (!IsDisposed && ((source == view && section == null) || source == section)) OpenSection(target);
		});
	}

	private async void OpenSection(Uri target) {
		// Closes any existing section first. Assigning section before the await lets later checks
		// recognise a surface that has been replaced.
		if (section is not null) ReturnToStudio();
		var surface = new Microsoft.Web.WebView2.WinForms.WebView2();
		surface.Dock = DockStyle.Fill;
		surface.DefaultBackgroundColor = view.DefaultBackgroundColor;
		section = surface;
		accountSection = AccountSite(target);
		Controls.Add(surface);
		surface.BringToFront();
		SetEditorVisible(false);
		status.Text = accountSection ? "Открываем аккаунт…" : "Открываем файл…";
		status.Visible = true;
		status.BringToFront();
		SetReturnToStudio(ReturnToStudio);
		UpdateCaption(surface, target);
		try {
			await surface.EnsureCoreWebView2Async(environment);
			// Stops here if the window closed or another section replaced this one while the
			// browser was initialising.
			if (IsDisposed || surface != section) return;
			Configure(surface);
			var core = surface.CoreWebView2;
			core.NavigationCompleted += (_, _) => {
				if (surface == section) {
					status.Visible = false;
					surface.Focus();
				}
			};
			// A close request from the page, a successful account approval POST and Alt+Left each
			// return to the studio through QueueReturn.
			core.WindowCloseRequested += (_, _) => QueueReturn(surface);
			if (accountSection) core.WebResourceResponseReceived += (_, e) => {
				if (e.Request.Method == "POST" && e.Response.StatusCode == 200 &&
					Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var current) && AccountSite(current) &&
					current.AbsolutePath == "/_desktop/device/approve") QueueReturn(surface);
			};
			surface.KeyDown += (_, e) => {
				if (e.Alt && e.KeyCode == Keys.Left) {
					e.Handled = true;
					e.SuppressKeyPress = true;
					QueueReturn(surface);
				}
			};
			core.Navigate(target.AbsoluteUri);
		} catch {
			if (!IsDisposed && surface == section) {
				status.Text = "Не удалось открыть раздел. Вернитесь в студию и попробуйте ещё раз.";
				status.Visible = true;
			}
		}
	}

	private void SetEditorVisible(bool visible) {
		view.Visible = visible;
		// A runtime that throws NotImplementedException here leaves the memory level unchanged.
		try { view.CoreWebView2.MemoryUsageTargetLevel = visible ? CoreWebView2MemoryUsageTargetLevel.Normal : CoreWebView2MemoryUsageTargetLevel.Low; }
		catch (NotImplementedException) { }
	}

	private void QueueReturn(Microsoft.Web.WebView2.WinForms.WebView2 surface) {
		// Ignores surfaces that are no longer the section, and checks again when the deferred call
		// runs, so repeated triggers close the section only once.
		if (IsDisposed || surface != section) return;
		BeginInvoke(() => { if (!IsDisposed && surface == section) ReturnToStudio(); });
	}

	private void ReturnToStudio() {
		var closing = section;
		if (closing is null) return;
		// State is cleared before Dispose, so handlers that fire during disposal see no matching
		// section and do nothing.
		section = null;
		accountSection = false;
		SetReturnToStudio(null);
		UpdateCaption(view, view.Source);
		status.Visible = false;
		closing.Dispose();
		SetEditorVisible(true);
		view.Focus();
	}

	private void OnDownload(Microsoft.Web.WebView2.WinForms.WebView2 source, CoreWebView2DownloadStartingEventArgs e) {
		// The deferral keeps the download pending until the dialog finishes. It is completed in
		// finally on every path.
		var deferral = e.GetDeferral();
		e.Handled = true;
		BeginInvoke(() => {
			try {
				// Cancels downloads from a surface that has since been closed or replaced.
				if (IsDisposed || (source != view && source != section)) {
					e.Cancel = true;
					return;
				}
				using var dialog = new SaveFileDialog {
					FileName = System.IO.Path.GetFileName(e.ResultFilePath),
					OverwritePrompt = true,
					AddExtension = false
				};
				// Cancelling the dialog, or any exception, cancels the download.
				if (dialog.ShowDialog(this) == DialogResult.OK) e.ResultFilePath = dialog.FileName;
				else e.Cancel = true;
			} catch { e.Cancel = true; }
			finally { deferral.Complete(); }
		});
	}
}
