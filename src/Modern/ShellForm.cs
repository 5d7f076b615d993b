/*
 * Builds the main window: a left sidebar with navigation, a top bar with the screen title and
 * actions, a bottom status bar, and a content area that shows one screen at a time. Every sidebar
 * item is registered as a NavEntry holding a factory, and Activate builds each screen's view on
 * its first visit and then keeps it cached in that entry. Views report status text through events
 * that update the shared status-bar labels, and the top-bar buttons call into the recharge view
 * only once it exists. ToggleTheme throws the whole control tree away and calls BuildLayout again,
 * because colours are fixed when controls are built. The fields are therefore reassigned on every
 * rebuild.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FlexyUSSDWindows.Modern;

/// <summary>
/// Fenêtre principale de RECHARGE MOBILE TALVORIO (thème Talvorio). Shell WinForms :
/// sidebar latérale + contenu, bascule mode clair / sombre. Les vues sont créées à la
/// première ouverture de leur écran.
/// </summary>
internal class ShellForm : Form
{
    /// <summary>
    /// Navigation entries in sidebar order. Activate looks screens up here by key, so it must be
    /// refilled before the first Activate call.
    /// </summary>
    private readonly List<NavEntry> entries = [];
    /// <summary>
    /// These controls get placeholder instances here so the fields are never null, but BuildLayout
    /// replaces them with fresh ones each time it runs.
    /// </summary>
    private Panel contentHost = new();
    private Label screenTitle = new();
    private Label statusLabel = new();
    private Label statusDetail = new();
    private Label clockLabel = new();
    private Panel statusDot = new();
    private FlatActionButton themeButton = null!;
    /// <summary>
    /// When true, a recharge view created during a theme rebuild skips its first balance refresh.
    /// It is set only inside ToggleTheme and reset in its finally block.
    /// </summary>
    private bool skipBalanceRefresh;
    /// <summary>
    /// The entry on screen. It is null before the first activation and while the layout is being
    /// rebuilt, so Activate will then accept any key.
    /// </summary>
    private NavEntry? current;
    /// <summary>
    /// Typed handles to the cached views that the shell calls into. They stay null until the screen
    /// is first opened and are cleared when the theme is toggled.
    /// </summary>
    private RechargeView? rechargeView;
    private ClientsView? clientsView;
    private ReglementsView? reglementsView;
    private HistoriqueView? historiqueView;
    private FlatActionButton refreshButton = null!;
    private FlatActionButton detectButton = null!;
    private FlatActionButton resetButton = null!;
    private FlatActionButton journalButton = null!;
    private PillLabel testBadge = null!;

    public ShellForm()
    {
        Text = "RECHARGE MOBILE — THÈME TALVORIO";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1440, 900);
        MinimumSize = new Size(1180, 760);
        BackColor = ModernTheme.PageBackground;
        Font = ModernTheme.Body;
        DoubleBuffered = true;
        // If icon extraction fails for any reason, the form keeps its default icon instead of
        // failing to open.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        BuildLayout();
        // This must follow BuildLayout, because that is where BuildNavigation fills the entry list
        // that Activate searches.
        Activate("recharge");
        var clock = new System.Windows.Forms.Timer { Interval = 1000 };
        // The handler reads the clockLabel field on each tick, not a captured label, so it keeps
        // updating the new label after ToggleTheme rebuilds the status bar. The format only has
        // minutes, so the text changes once a minute even though the timer ticks every second.
        clock.Tick += (_, _) => clockLabel.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
        clock.Start();
        // This sets the time at once; otherwise the label would stay empty until the first tick.
        clockLabel.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
    }

    private void BuildLayout()
    {
        // New instances are required here because ToggleTheme has disposed the previous labels and
        // panels before it calls this method again.
        contentHost = new Panel();
        screenTitle = new Label();
        statusLabel = new Label();
        statusDetail = new Label();
        clockLabel = new Label();
        statusDot = new Panel();
        Controls.Add(BuildStatusBar());
        Controls.Add(BuildSidebar());
        var workspace = new Panel { Dock = DockStyle.Fill, BackColor = ModernTheme.PageBackground };
        workspace.Controls.Add(BuildTopBar());
        contentHost.Dock = DockStyle.Fill;
        contentHost.BackColor = ModernTheme.PageBackground;
        workspace.Controls.Add(contentHost);
        // BringToFront moves the Fill panel to the front of the z-order, which WinForms docks
        // last, so it only takes the space the docked top bar leaves.
        contentHost.BringToFront();
        Controls.Add(workspace);
        // For the same reason, the workspace goes to the front so it fills what the status bar and
        // the sidebar leave.
        workspace.BringToFront();
    }

    private Control BuildSidebar()
    {
        var sidebar = new Panel { Dock = DockStyle.Left, Width = 216, BackColor = ModernTheme.SidebarBackground };
        sidebar.Controls.Add(BuildLicenseCard());
        sidebar.Controls.Add(BuildNavigation());
        sidebar.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = ModernTheme.SidebarSeparator });
        sidebar.Controls.Add(BuildBrand());
        return sidebar;
    }

    private Control BuildBrand()
    {
        var brand = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = ModernTheme.SidebarBackground };
        // Rounded logo badge: drawn as one shape (no square corner sticking out).
        var mark = new RoundedPanel { Size = new Size(28, 28), Location = new Point(16, 16), FillColor = ModernTheme.Accent, CornerRadius = 7 };
        mark.Paint += (_, e) => ModernIcons.Draw(e.Graphics, IconKind.Bolt, new RectangleF(6, 6, 16, 16), Color.White, 1.8f);
        var title = new Label { Text = "RECHARGE MOBILE", Font = ModernTheme.BodyStrong, ForeColor = ModernTheme.SidebarTitle, AutoSize = true, Location = new Point(54, 13), BackColor = Color.Transparent, UseMnemonic = false };
        // The subtitle repeats the short version label that BuildLabel also shows in the top bar.
        var sub = new Label { Text = "TALVORIO   ·   " + BuildLabel(), Font = ModernTheme.Small, ForeColor = ModernTheme.SidebarTextMuted, AutoSize = true, Location = new Point(54, 32), BackColor = Color.Transparent, UseMnemonic = false };
        brand.Controls.Add(mark);
        brand.Controls.Add(title);
        brand.Controls.Add(sub);
        return brand;
    }

    private Control BuildNavigation()
    {
        var nav = new Panel { Dock = DockStyle.Fill, BackColor = ModernTheme.SidebarBackground };
        // Each helper returns the next free y position: section labels add 24 and items add 40,
        // with 12 extra before each new section. For example, the first label sits at 14, Tableau
        // de bord at 38, the second label at 90, Recharge at 114, and so on until Paramètres at
        // 350.
        int y = AddSectionLabel(nav, "VUE D’ENSEMBLE", 14);
        y = AddNavItem(nav, y, "dashboard", "Tableau de bord", IconKind.List, null, Color.Empty, CreateDashboardView);
        y = AddSectionLabel(nav, "EXPLOITATION", y + 12);
        y = AddNavItem(nav, y, "recharge", "Recharge", IconKind.Sim, null, Color.Empty, CreateRechargeView);
        // Badge texts are computed once, when the navigation is built. In this form they are only
        // recomputed when ToggleTheme rebuilds the layout.
        y = AddNavItem(nav, y, "clients", "Clients", IconKind.Users, ClientCountBadge(), Color.Empty, CreateClientsView);
        y = AddNavItem(nav, y, "reglements", "Règlements", IconKind.Card, DebtorBadge(), ModernTheme.BadgeDanger, CreateReglementsView);
        y = AddNavItem(nav, y, "historique", "Historique & SMS", IconKind.Clock, null, Color.Empty, CreateHistoriqueView);
        y = AddSectionLabel(nav, "SYSTÈME", y + 12);
        y = AddNavItem(nav, y, "sauvegardes", "Sauvegardes", IconKind.Archive, null, Color.Empty, CreateSauvegardesView);
        AddNavItem(nav, y, "parametres", "Paramètres USSD", IconKind.Gear, null, Color.Empty, CreateParametresView);
        return nav;
    }

    private static string? DebtorBadge()
    {
        try
        {
            var clients = PhonebookStore.Load();
            var operations = ClientOperationStore.Load();
            var payments = PayerPaymentStore.Load();
            // A client counts as a debtor when ModernUi.Outstanding gives a positive amount for
            // it. With zero debtors, null is returned so that no badge is drawn.
            var debtors = clients.Count(client => ModernUi.Outstanding(client, operations, payments) > 0m);
            return debtors == 0 ? null : debtors.ToString();
        }
        catch { return null; }
    }

    private static string? ClientCountBadge()
    {
        try
        {
            var count = PhonebookStore.Load().Count;
            return count == 0 ? null : count.ToString();
        }
        catch { return null; }
    }

    private static int AddSectionLabel(Control parent, string text, int top)
    {
        var label = new Label { Text = text, Font = ModernTheme.Tiny, ForeColor = ModernTheme.SidebarSection, AutoSize = true, Location = new Point(20, top), BackColor = Color.Transparent, UseMnemonic = false };
        parent.Controls.Add(label);
        return top + 24;
    }

    private int AddNavItem(Control parent, int top, string key, string label, IconKind icon, string? badge, Color badgeColor, Func<Control> viewFactory)
    {
        // Color.Empty stands for a plain badge with muted text, and any other colour gets the
        // danger text colour. A null badge becomes an empty string.
        var item = new NavItem { Text = label, Icon = icon, Badge = badge ?? string.Empty, BadgeColor = badgeColor, BadgeTextColor = badgeColor == Color.Empty ? ModernTheme.SidebarTextMuted : ModernTheme.BadgeDangerText, Location = new Point(8, top), Size = new Size(200, 38) };
        parent.Controls.Add(item);
        // Only the factory is stored here. The view itself is built the first time Activate opens
        // this key.
        entries.Add(new NavEntry(key, label, item) { ViewFactory = viewFactory });
        // The lambda captures key, so every item activates its own screen.
        item.Click += (_, _) => Activate(key);
        return top + 40;
    }

    private Control BuildLicenseCard()
    {
        var card = new Panel { Dock = DockStyle.Bottom, Height = 70, BackColor = ModernTheme.SidebarBackground };
        var inner = new RoundedPanel { Location = new Point(12, 4), Size = new Size(192, 56) };
        var dot = new Panel { Size = new Size(7, 7), Location = new Point(14, 16), BackColor = ModernTheme.SuccessDot };
        var label = new Label { Text = "Licence active", Font = ModernTheme.SmallStrong, ForeColor = ModernTheme.SidebarButtonText, AutoSize = true, Location = new Point(28, 11), BackColor = Color.Transparent };
        var detail = new Label { Text = "Poste " + Environment.MachineName, Font = ModernTheme.Small, ForeColor = ModernTheme.SidebarTextMuted, AutoSize = true, Location = new Point(14, 31), BackColor = Color.Transparent };
        inner.Controls.Add(dot);
        inner.Controls.Add(label);
        inner.Controls.Add(detail);
        card.Controls.Add(inner);
        return card;
    }

    private Control BuildTopBar()
    {
        var bar = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = ModernTheme.SidebarBackground };
        screenTitle.Text = "Tableau de bord";
        screenTitle.Font = ModernTheme.ScreenTitle;
        screenTitle.ForeColor = ModernTheme.SidebarTitle;
        screenTitle.AutoSize = true;
        screenTitle.Location = new Point(24, 17);
        screenTitle.BackColor = Color.Transparent;
        screenTitle.UseMnemonic = false;
        testBadge = new PillLabel { Text = BuildLabel(), PillColor = ModernTheme.SidebarCard, BorderColor = ModernTheme.SidebarButtonBorder, ForeColor = ModernTheme.SidebarText, CornerRadius = 4, Font = ModernTheme.Small, Size = new Size(66, 24), Location = new Point(140, 19) };
        // These starting locations are replaced at once by LayoutTopBar.
        refreshButton = new FlatActionButton { Text = "Actualiser les soldes", Icon = IconKind.Refresh, Size = new Size(190, 34), Font = ModernTheme.Small, Location = new Point(900, 13) };
        // The null-conditional call makes these buttons do nothing while no recharge view exists,
        // either before the Recharge screen is first opened or right after a theme rebuild.
        refreshButton.Click += (_, _) => rechargeView?.RefreshAllBalances();
        detectButton = new FlatActionButton { Text = "Détection", Icon = IconKind.Search, Size = new Size(124, 34), Font = ModernTheme.Small, Location = new Point(700, 13) };
        detectButton.Click += (_, _) => rechargeView?.DetectPorts();
        resetButton = new FlatActionButton { Text = "Ports", Icon = IconKind.Refresh, Size = new Size(96, 34), Font = ModernTheme.Small, Location = new Point(830, 13) };
        resetButton.Click += (_, _) => rechargeView?.ResetPorts();
        themeButton = new FlatActionButton { Text = ModernTheme.IsDark ? "Mode clair" : "Mode sombre", Icon = ModernTheme.IsDark ? IconKind.Sun : IconKind.Moon, Size = new Size(150, 34), Font = ModernTheme.Small, Location = new Point(560, 13) };
        themeButton.Click += (_, _) => ToggleTheme();
        journalButton = new FlatActionButton { Text = "Journal complet", Icon = IconKind.List, Size = new Size(158, 34), Font = ModernTheme.Small, Location = new Point(1080, 13) };
        journalButton.Click += (_, _) => OperationHistoryDialog.ShowDialog(this);
        bar.Controls.Add(screenTitle);
        bar.Controls.Add(testBadge);
        bar.Controls.Add(refreshButton);
        bar.Controls.Add(detectButton);
        bar.Controls.Add(resetButton);
        bar.Controls.Add(themeButton);
        bar.Controls.Add(journalButton);
        bar.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = ModernTheme.Border });
        bar.Resize += (_, _) => LayoutTopBar(bar);
        // This runs once now, because Resize only fires when the size changes later.
        LayoutTopBar(bar);
        return bar;
    }

    private void LayoutTopBar(Control bar)
    {
        // The badge follows the title's auto-sized width, so this method is called again whenever
        // Activate changes the title.
        testBadge.Location = new Point(screenTitle.Right + 12, 19);
        // Buttons are chained from the right edge, each placed 10 px left of the previous one.
        // With a bar 1224 px wide (1440 minus the 216 px sidebar), journal is at 1042, theme at
        // 882, refresh at 682, reset at 576 and detect at 442. Hidden buttons keep their slots, so
        // theme and journal never shift.
        journalButton.Location = new Point(bar.Width - journalButton.Width - 24, 13);
        themeButton.Location = new Point(journalButton.Left - themeButton.Width - 10, 13);
        refreshButton.Location = new Point(themeButton.Left - refreshButton.Width - 10, 13);
        resetButton.Location = new Point(refreshButton.Left - resetButton.Width - 10, 13);
        detectButton.Location = new Point(resetButton.Left - detectButton.Width - 10, 13);
    }

    private static string BuildLabel()
    {
        try
        {
            var informational = Assembly.GetEntryAssembly()?
                .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                .OfType<AssemblyInformationalVersionAttribute>()
                .FirstOrDefault()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                // Only the part before any space or '+' is kept, so "v2.3.1+abc" becomes "v2.3.1"
                // and then "V2.3.1". Values that do not start with V fall through to the assembly
                // version.
                var shortVersion = informational.Split(' ')[0].Split('+')[0];
                if (shortVersion.StartsWith("V", StringComparison.OrdinalIgnoreCase)) return shortVersion.ToUpperInvariant();
            }
            var version = Assembly.GetEntryAssembly()?.GetName().Version;
            return version == null ? "V2" : $"V{version.Major}.{version.Minor}";
        }
        catch { return "V2"; }
    }

    private Control BuildStatusBar()
    {
        var bar = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = ModernTheme.Surface };
        statusDot.Size = new Size(6, 6);
        statusDot.Location = new Point(24, 12);
        statusDot.BackColor = ModernTheme.SuccessDot;
        statusLabel.Text = "Prêt";
        statusLabel.Font = ModernTheme.Small;
        statusLabel.ForeColor = ModernTheme.TextMuted;
        statusLabel.AutoSize = true;
        statusLabel.Location = new Point(38, 8);
        statusLabel.BackColor = Color.Transparent;
        statusLabel.UseMnemonic = false;
        statusDetail.Text = FullVersion();
        statusDetail.Font = ModernTheme.Small;
        statusDetail.ForeColor = ModernTheme.TextMuted;
        statusDetail.AutoSize = true;
        statusDetail.Location = new Point(200, 8);
        statusDetail.BackColor = Color.Transparent;
        statusDetail.UseMnemonic = false;
        clockLabel.Font = ModernTheme.Small;
        clockLabel.ForeColor = ModernTheme.TextMuted;
        clockLabel.AutoSize = true;
        clockLabel.BackColor = Color.Transparent;
        bar.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = ModernTheme.Border });
        bar.Controls.Add(statusDot);
        bar.Controls.Add(statusLabel);
        bar.Controls.Add(statusDetail);
        bar.Controls.Add(clockLabel);
        bar.Resize += (_, _) =>
        {
            // The clock stays 24 px from the right edge. The status detail stays 20 px right of
            // the status text, but never starts before x = 220.
            clockLabel.Location = new Point(bar.Width - clockLabel.Width - 24, 8);
            statusDetail.Location = new Point(Math.Max(statusLabel.Right + 20, 220), 8);
        };
        // The status label auto-sizes as views push new text, so the detail label is moved each
        // time the label's width changes.
        statusLabel.SizeChanged += (_, _) => statusDetail.Left = Math.Max(statusLabel.Right + 20, 220);
        return bar;
    }

    private static string FullVersion()
    {
        try
        {
            var version = Assembly.GetEntryAssembly()?.GetName().Version;
            // This gives, for example, "build 2.4.0". If the version cannot be read, it gives an
            // empty string.
            return version == null ? string.Empty : $"build {version.Major}.{version.Minor}.{version.Build}";
        }
        catch { return string.Empty; }
    }

    // ------------------------------------------------------------------ thème

    private void ToggleTheme()
    {
        bool dark = !ModernTheme.IsDark;
        ModernTheme.SetDark(dark);
        ThemeStore.SaveDark(dark);
        // The current screen is remembered so the rebuilt interface reopens it. Recharge is the
        // fallback when nothing is shown.
        string key = current?.Key ?? "recharge";
        // Les couleurs sont résolues à la construction (BackColor/ForeColor posés dans les
        // constructeurs des vues) : on reconstruit l'interface.
        SuspendLayout();
        try
        {
            // The children are copied into a list first, because Controls.Clear empties the
            // collection that the loop would otherwise read.
            var previousControls = Controls.Cast<Control>().ToList();
            Controls.Clear();
            // The old controls are removed before they are disposed, so the form never holds a
            // disposed child. The cached views of the screens not shown are disposed with them.
            // The fields that point to views are cleared next, so the top-bar handlers cannot
            // reach views that have been disposed.
            foreach (Control control in previousControls) control.Dispose();
            foreach (NavEntry entry in entries) entry.View?.Dispose();
            // BuildNavigation adds the entries again, so the old list must be emptied or every key
            // would appear twice.
            entries.Clear();
            // Clearing current makes the Activate call below go ahead even though the key is the
            // same as before.
            current = null;
            rechargeView = null;
            clientsView = null;
            reglementsView = null;
            historiqueView = null;
            BackColor = ModernTheme.PageBackground;
            // Setting this makes a recharge view rebuilt only for the new colours skip its initial
            // balance refresh.
            skipBalanceRefresh = true;
            BuildLayout();
            Activate(key);
        }
        finally
        {
            // The flag is reset in finally, so a later first visit to Recharge refreshes normally
            // even if the rebuild threw.
            skipBalanceRefresh = false;
            ResumeLayout(true);
            Refresh();
        }
        // This message is set after the rebuild, so it replaces any status the newly created view
        // reported while it was being built.
        statusLabel.Text = dark ? "Mode sombre activé — en-têtes de listes et ascenseurs au prochain démarrage"
                                : "Mode clair activé — en-têtes de listes et ascenseurs au prochain démarrage";
    }

    // ------------------------------------------------ vues

    private Control CreateRechargeView()
    {
        // The view is kept in a field so the top-bar buttons and the clients screen can call into
        // it.
        rechargeView = new RechargeView(performInitialRefresh: !skipBalanceRefresh);
        rechargeView.StatusChanged += (_, status) => statusLabel.Text = status;
        rechargeView.SummaryChanged += (_, summary) => statusDetail.Text = summary;
        return rechargeView;
    }

    private Control CreateDashboardView()
    {
        var view = new DashboardView();
        // Keys sent by the dashboard go through Activate, which ignores any key it does not know.
        view.NavigateRequested += (_, key) => Activate(key);
        return view;
    }

    private Control CreateClientsView()
    {
        clientsView = new ClientsView();
        clientsView.StatusChanged += (_, status) => statusLabel.Text = status;
        clientsView.RechargeRequested += (_, number) =>
        {
            // Activate runs first, so the recharge view exists (the factory is called on the first
            // visit) before Prefill; in the other order, rechargeView could still be null.
            Activate("recharge");
            rechargeView?.Prefill(number);
        };
        return clientsView;
    }

    private Control CreateReglementsView()
    {
        reglementsView = new ReglementsView();
        reglementsView.StatusChanged += (_, status) => statusLabel.Text = status;
        return reglementsView;
    }

    private Control CreateHistoriqueView()
    {
        historiqueView = new HistoriqueView();
        historiqueView.StatusChanged += (_, status) => statusLabel.Text = status;
        return historiqueView;
    }

    private Control CreateSauvegardesView()
    {
        var view = new SauvegardesView();
        view.StatusChanged += (_, status) => statusLabel.Text = status;
        return view;
    }

    private Control CreateParametresView()
    {
        var view = new ParametresView();
        view.StatusChanged += (_, status) => statusLabel.Text = status;
        return view;
    }

    private void Activate(string key)
    {
        var entry = entries.Find(candidate => candidate.Key == key);
        // Choosing the screen already shown does nothing. This also means the dashboard is not
        // rebuilt when its own item is clicked again.
        if (entry == null || ReferenceEquals(current, entry)) return;
        // The dashboard reads its figures when it is built, so it is built again on each visit.
        if (key == "dashboard") { entry.View?.Dispose(); entry.View = null; }
        // Other screens are created once, and their view is reused on later visits.
        entry.View ??= entry.ViewFactory();
        contentHost.SuspendLayout();
        // Clear only detaches the previous view. It is not disposed, so its entry can show it
        // again later.
        contentHost.Controls.Clear();
        entry.View.Dock = DockStyle.Fill;
        contentHost.Controls.Add(entry.View);
        contentHost.ResumeLayout();
        if (current != null) current.Item.Active = false;
        current = entry;
        entry.Item.Active = true;
        screenTitle.Text = entry.Label;
        // Views are cached, so these screens reload their data from disk on every visit, not only
        // when they are created.
        if (key == "clients") clientsView?.ReloadFromDisk();
        if (key == "reglements") reglementsView?.ReloadFromDisk();
        if (key == "historique") historiqueView?.ReloadFromDisk();
        // Les actions USSD n'ont de sens que sur Recharge : retirées de la barre partout ailleurs.
        bool rechargeScreen = key == "recharge";
        refreshButton.Visible = rechargeScreen;
        detectButton.Visible = rechargeScreen;
        resetButton.Visible = rechargeScreen;
        // refreshButton.Parent is the top bar. Laying it out again puts the badge after the new
        // title and the buttons back in their slots. The check skips this while the form has no
        // window handle.
        if (IsHandleCreated) LayoutTopBar(refreshButton.Parent!);
    }

    /// <summary>
    /// This lets other code switch screens through the same path as the sidebar clicks.
    /// </summary>
    internal void ActivateScreen(string key) => Activate(key);

    /// <summary>
    /// This links a key to its sidebar item, its display label used as the screen title, and its
    /// lazily built view.
    /// </summary>
    private sealed class NavEntry(string key, string label, NavItem item)
    {
        public string Key { get; } = key;
        public string Label { get; } = label;
        public NavItem Item { get; } = item;
        public Func<Control> ViewFactory { get; set; } = null!;
        /// <summary>
        /// This is null until the first activation. It is replaced on every dashboard visit, and it
        /// is disposed and dropped together with the entry when the theme is toggled.
        /// </summary>
        public Control? View { get; set; }
    }
}
