using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.Json;
using WinMX.Core;
using ElleTix.MediaDetails;

namespace WinMX.Desktop;

sealed partial class MainForm : Form
{
	const string AppVersion = "v1.0 Preview 23";
	/// <summary>
	/// AppTitle is a const built from AppVersion at compile time, so editing AppVersion is enough
	/// to change the title.
	/// </summary>
	internal const string AppTitle = "ElleTix " + AppVersion;
	readonly TransfersView transfers;
	bool exitFromTray;
	bool exitWhenTransfersStop;
	readonly MainPage transfersPage;
	readonly DownloadQueue downloadQueue = new();
	readonly System.Collections.Generic.Dictionary<Guid, System.IO.FileStream> downloadClaims = new();
	readonly Dictionary<Guid, ActiveDownload> activeDownloads = [];
	bool pumpingDownloads;
	readonly DownloadHistory downloadHistory;
	readonly DiagnosticsLog diagnostics;
	readonly LocalHostedRooms localRooms = new(LocalHostedRooms.DefaultDirectory);
	readonly UpnpPortMappings upnp;
	readonly WebChatHost webChatHost;
	/// <summary>
	/// System.Windows.Forms.Timer raises Tick on the UI thread, so its handler can touch controls
	/// directly. 1000 ms gives one tick per second, against a retry delay that starts at 15.
	/// </summary>
	readonly System.Windows.Forms.Timer networkRetry = new() { Interval = 1000 };
	int retryDelaySeconds = 15;
	readonly RadioButton secondaryMode;
	readonly RadioButton primaryMode;
	readonly MainPageHost tabs;
	readonly MainPage? home;
	readonly MainPage? bandwidthPage;
	readonly BandwidthGraph downloadGraph;
	readonly BandwidthGraph uploadGraph;
	readonly SharedLibraryView sharedLibrary;
	readonly MainPage? channels;
	readonly InsetDialog? privateWindow;
	/// <summary>
	/// At 500 ms this ticks twice a second, twice as often as networkFlash. Like the other WinForms
	/// timers it ticks on the UI thread.
	/// </summary>
	readonly System.Windows.Forms.Timer privateMessageFlash = new() { Interval = 500 };
	bool showMessageIcon, chatWarningAcceptedThisLaunch, readingMessage, chattingDirectly, startupRoomsStarted;
	readonly Button hotlistButton;
	readonly Bitmap unreadEnvelope;
	readonly Image hotlistIcon;
	readonly Button messageWindowButton;
	readonly Panel hotlistPanel;
	readonly HotlistView hotlist;
	Control? primaryToolbar, utilityToolbar;
	ConnectionDiagnosticsView? connectionDiagnostics;
	TableLayoutPanel? networkSectionButtons;
	readonly PrivateMessagesView privateMessages;
	readonly AnnouncementBar announcementBar;
	readonly Label nickname;
	readonly Button renameIdentity;
	ClientPreferences preferences;
	readonly WpnIgnoredUsers ignoredUsers;
	/// <summary>
	/// Each contact keeps an ordering value and HasMessage, whether it has an unread message. Order
	/// values come from contactOrder, a long counter.
	/// </summary>
	readonly Dictionary<WpnRecipient, (long Order, bool HasMessage)> recentContacts = [];
	long contactOrder;
	readonly CheckBox enableDiagnostics;
	readonly Label networkStatus, networkState;
	readonly ConnectionLamp lamp;
	readonly System.Windows.Forms.Timer networkFlash = new() { Interval = 1000 };
	readonly ToolStripStatusLabel admissionWarning;
	readonly ToolStripStatusLabel networkFooter;
	readonly ToolTip networkIdentityTip;
	readonly Button connectNetwork, disconnectNetwork;
	Task<WpnSession>? connectionTask;
	Task? settingsReconnect;
	bool changingConnectionMode;
	bool updatingConnectionModeFromSettings;
	int manualDisconnects;
	CancellationTokenSource? connectionAttempt;
	WpnSession? network;
	WpnPrimaryConnection? primary;
	// Lost its upstream but still listens for the hosted room until the next connect or disconnect.
	WpnPrimaryConnection? upstreamLostPrimary;
	WpnRecipient? primaryIdentity;
	WpnSession? primarySharingSession;
	int primarySharingGeneration;
	CancellationTokenSource? primarySharingAttempt;
	bool renameInProgress;
	MainPage? hostedPage;
	HostedRoom? hostedRoom;
	CheckBox? hostedListing;
	string? hostedShareAddress;
	string? hostedLanAddress;
	bool hostedJoinRequested;
	bool closing;
	readonly ChannelBrowserForm browser;
	readonly SearchView search;
	readonly Dictionary<string, MainPage> roomTabs = [];
	bool requestedChannels;
	MusicPluginBridge? musicPluginBridge;
	long admissionWarningUntil;
	bool advertiseHostedLan;
	Icon? appIcon;
	long lastTransferSampleMilliseconds, lastTransferSampleUploaded, lastTransferSampleDownloaded;
	double uploadRate, downloadRate;
	/// <summary>The DPI the toolbar was last sized for; ApplyToolbarDpi sets it.</summary>
	int toolbarDpi = 96;

	internal void ShowUpdateAvailable(string version, string download) =>
		announcementBar.ShowUpdateAvailable(version, download);

	// Members .NET gives every form and Mono lacks. MainForm calls them by simple name, which never
	// binds to an extension member, so they are members of MainForm rather than of Compat.cs.

	/// <summary>Mono never moves a form to a screen with another DPI, so this is never raised.</summary>
#pragma warning disable CS0067
	internal event EventHandler<DpiChangedEventArgs>? DpiChanged;
#pragma warning restore CS0067

	/// <summary>Runs the callback on the UI thread through BeginInvoke and completes with its result.</summary>
	internal Task<T> InvokeAsync<T>(Func<CancellationToken, ValueTask<T>> callback, CancellationToken token = default)
	{
		var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
		var registration = token.Register(() => completion.TrySetCanceled(token));
		BeginInvoke(new Action(async () =>
		{
			try { completion.TrySetResult(await callback(token)); }
			catch (OperationCanceledException) { completion.TrySetCanceled(token); }
			catch (Exception error) { completion.TrySetException(error); }
			finally { registration.Dispose(); }
		}));
		return completion.Task;
	}
}
