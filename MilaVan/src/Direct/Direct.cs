/*
 * Shows a non-modal alert window whose clicked button index arrives as a task, and runs the app's
 * background services: update notifications, an hourly install-count check, reviews, and a
 * named-event listener. Through that listener an installer can ask the running copy to quit.
 * QuitRunningCopy is the other side of that exchange: it sets the event and waits for matching
 * processes to exit. Start expects Application.Current to exist, because the listener captures its
 * dispatcher, and Stop cancels the shared token that every loop observes. Small adapters map
 * install and review settings onto Preferences.Shared, and InstallationIdSettings builds the
 * settings section showing the installation id.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MilaVan.Foundation;
using MilaVan.Settings;
namespace MilaVan.Direct;


/// <summary>
/// Reports the chosen button index through Choice once the window closes, however it was closed.
/// </summary>
public sealed class AlertDialog:Window {
    /// <summary>
    /// Index reported on close; it starts as the cancel index and a button click overwrites it.
    /// </summary>
    private int result;
    public AlertDialog(string heading,string text,IReadOnlyList<string>buttons,int cancel,int defaultButton=0) {
        SetResourceReference(StyleProperty,typeof(Window));
        Title="MilaVan";
        SizeToContent=SizeToContent.WidthAndHeight;
        ResizeMode=ResizeMode.NoResize;
        ShowInTaskbar=false;
        WindowStartupLocation=WindowStartupLocation.CenterScreen;
        // With buttons Save, Don't save, Cancel and cancel=2, closing through the title bar leaves
        // result at 2.
        result=cancel;
        Grid body=new() { Margin=new(24,22,24,22) };
        body.ColumnDefinitions.Add(new() { Width=GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition());
        body.Children.Add(new Image { Source=AppIcons.Logo,Width=52,Height=52,VerticalAlignment=VerticalAlignment.Top,Margin=new(0,2,18,0) });
        StackPanel pair=new() { MaxWidth=420,MinWidth=280 };
        pair.Children.Add(new TextBlock { Text=heading,FontSize=18,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap });
        pair.Children.Add(new TextBlock { Text=text,FontSize=14,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,0) });
        Grid.SetColumn(pair,1);
        body.Children.Add(pair);
        StackPanel actions=new() { Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right };
        for(int i=0;i<buttons.Count;i++) {
            // Copies the loop variable so each click handler keeps its own index instead of the
            // shared final value.
            int index=i;
            Button button=new() { Content=buttons[i],MinWidth=96,Margin=new(8,0,0,0),IsDefault=i==defaultButton,IsCancel=i==cancel };
            // The accent style is only applied when the default button is not also the cancel
            // button; if the resource is missing, the button keeps its normal style.
            if(i==defaultButton&&i!=cancel)
                if(Application.Current?.TryFindResource("AccentButtonStyle") is Style accent) button.Style=accent;
            // The result is set before closing so the Closed handler completes Choice with this
            // index.
            button.Click+=(_,_)=>{ result=index;WindowClosing.CloseSafely(this); };
            actions.Children.Add(button);
        }
        Border bar=new() { Child=actions,Padding=new(24,16,24,16),Background=new SolidColorBrush(Color.FromArgb(18,128,128,128)) };
        DockPanel shell=new() { LastChildFill=true };
        DockPanel.SetDock(bar,Dock.Bottom);
        shell.Children.Add(bar);
        // Added after the docked bar so LastChildFill gives the scrolling body the remaining
        // space.
        shell.Children.Add(Ui.Scrolling(body));
        Content=shell;
        // Completes Choice with the last recorded index, either the cancel index or the clicked
        // one.
        Closed+=(_,_)=>choice.TrySetResult(result);
    }
    public Task<int> Choice => choice.Task;
    /// <summary>
    /// Continuations run asynchronously, so awaiting code does not run inline inside the Closed
    /// event.
    /// </summary>
    readonly TaskCompletionSource<int>choice=new(TaskCreationOptions.RunContinuationsAsynchronously);
    // Stays on top of other apps when there is no window to anchor to.
    public Task<int>Present(Window?owner=null) {
        // Shows without blocking; the caller awaits the returned task for the button index.
        Window?anchor=WindowClosing.Owner(owner);
        if(anchor!=null) {
            Owner=anchor;
            WindowStartupLocation=WindowStartupLocation.CenterOwner;
        }
        else {
            Topmost=true;
            ShowInTaskbar=true;
        }
        Show();
        Activate();
        return Choice;
    }
    public void BringToFront() {
        // A closing or closed window is left alone, since WPF cannot show it again.
        if(WindowClosing.IsClosingOrClosed(this)) return;
        if(WindowState==WindowState.Minimized) WindowState=WindowState.Normal;
        Show();
        Activate();
    }
}


public static class DirectApp {
    /// <summary>
    /// Creates the services, then starts updates, counting and the installer listener, all tied to
    /// the Stopping token.
    /// </summary>
    public static void Start(Func<bool> isBusy,bool installUpdateNow=false) {
        Updates=new UpdateNotifier(new UpdateChecker(Http),isBusy) { InstallsAtOnce=installUpdateNow };
        Installs=new InstallCounter(Http,new InstallCountSettings()) { MachineId=InstallationId.MachineId };
        Reviews=new Reviewer(new ReviewSender(ReviewSender.CreateClient()),new ReviewSettings(),WebReview.Page);
        Updates.Start(Stopping.Token);
        CountInstallationDaily();
        ListenForInstaller();
    }
    /// <summary>
    /// Cancelling ends the update and counting loops; disposing releases the named quit event.
    /// </summary>
    public static void Stop() {
        Stopping.Cancel();
        quit?.Dispose();
    }
    public static UpdateNotifier Updates { get; private set; }=null!;
    public static InstallCounter Installs { get; private set; }=null!;
    public static Reviewer Reviews { get; private set; }=null!;
    /// <summary>
    /// async void, so every exception is caught here. The first send comes after 60 seconds, then
    /// one every hour; SendIfDueAsync decides whether anything is sent. Failures other than
    /// cancellation are ignored so the loop continues.
    /// </summary>
    static async void CountInstallationDaily() {
        if(!CountsInstallations) return;
        try {
            await Task.Delay(TimeSpan.FromSeconds(60),Stopping.Token);
            while(!Stopping.IsCancellationRequested) {
                try { await Installs.SendIfDueAsync(UpdateNotifier.CurrentVersion,ThisPC.WindowsVersion,Stopping.Token); }
                catch(Exception ex) when(ex is not OperationCanceledException) { }
                await Task.Delay(TimeSpan.FromHours(1),Stopping.Token);
            }
        }
        catch(OperationCanceledException) { }
    }
    static readonly bool CountsInstallations=true;


/// Asks a running copy of this helper to exit before a replaced one starts.
    public static void QuitRunningCopy() {
        // If no copy has created the event, OpenExisting throws and nothing is waited for.
        try {
            using EventWaitHandle request=EventWaitHandle.OpenExisting(QuitSignal);
            request.Set();
        }
        catch(Exception) { return; }
        Process here=Process.GetCurrentProcess();
        // Waits up to 10 seconds for each other process in this session running the same
        // executable path; errors such as an unreadable MainModule are skipped.
        foreach(Process other in Process.GetProcessesByName(here.ProcessName)) using(other) {
            try {
                if(other.Id==here.Id||other.SessionId!=here.SessionId) continue;
                if(string.Equals(other.MainModule?.FileName,Environment.ProcessPath,StringComparison.OrdinalIgnoreCase)) other.WaitForExit(10000);
            }
            catch(Exception) { }
        }
    }
    public const string QuitSignal="MilaVan.Quit";
    static EventWaitHandle? quit;
    /// <summary>
    /// Shared client with a 20-second timeout and responses capped at 1048576 bytes.
    /// </summary>
    static readonly HttpClient Http=new() { Timeout=TimeSpan.FromSeconds(20),MaxResponseContentBufferSize=1048576 };
    static readonly CancellationTokenSource Stopping=new();
    // Asked for on a UI thread.
    internal static void QuitForInstaller() => App.Quit();
    // Done at start, off a thread which waits for the event.
    static void ListenForInstaller() {
        // If the named event cannot be created, the app runs without the installer listener.
        try { quit=new EventWaitHandle(false,EventResetMode.AutoReset,QuitSignal); }
        catch(Exception) { return; }
        Application app=Application.Current;
        EventWaitHandle signal=quit;
        // A background thread blocks on the event and marshals the quit onto the UI thread with
        // BeginInvoke.
        new Thread(()=> {
            try { if(signal.WaitOne()) app.Dispatcher.BeginInvoke(QuitForInstaller); }
            catch(ObjectDisposedException) { }
        }) { IsBackground=true,Name="MilaVan installer listener" }.Start();
    }
}
/// <summary>
/// Both adapters read and write the same InstallId preference, so counting and reviews share one
/// id.
/// </summary>
internal sealed class InstallCountSettings:IInstallCountSettings {
    public bool Enabled=>Preferences.Shared.CountInstallation;
    public string Install { get=>Preferences.Shared.InstallId;set=>Preferences.Shared.InstallId=value; }
    public string LastSentDay { get=>Preferences.Shared.LastInstallCount;set=>Preferences.Shared.LastInstallCount=value; }
}
internal sealed class ReviewSettings:IReviewSettings {
    public string Install { get=>Preferences.Shared.InstallId;set=>Preferences.Shared.InstallId=value; }
    public bool ReviewSent { get=>Preferences.Shared.ReviewSent;set=>Preferences.Shared.ReviewSent=value; }
    public ReviewDraft Draft { get=>Preferences.Shared.ReviewDraft;set=>Preferences.Shared.ReviewDraft=value; }
}
internal static class InstallationIdSettings {
    /// <summary>
    /// An empty id is used when InstallFor returns null.
    /// </summary>
    public static void SuggestFeature()=>ThisPC.Open(WebIdea.Address(WebIdea.App,AppLanguage.Code,InstallCounter.InstallFor(new InstallCountSettings(),InstallationId.MachineId)??""));
    public static UIElement[] Section() {
        string id=InstallCounter.InstallFor(new InstallCountSettings(),InstallationId.MachineId)??"";
        return Section(id,CopyToClipboard,page=>ThisPC.Open(page),Preferences.Shared,()=>Preferences.Shared.CountInstallation);
    }

    /// <summary>
    /// Takes copy, open, the settings source and the counting check as parameters; the public
    /// overload passes the clipboard, ThisPC.Open and Preferences.Shared.
    /// </summary>
    internal static UIElement[] Section(string install,Action<string>copy,Action<Uri>open,System.ComponentModel.INotifyPropertyChanged settings,Func<bool>counting) {
        TextBox value=new() { Text=install,IsReadOnly=true,BorderThickness=new(0),Background=Brushes.Transparent,FontFamily=new("Cascadia Mono, Consolas"),FontSize=13,VerticalAlignment=VerticalAlignment.Center };
        AutomationProperties.SetName(value,Resources.Strings.Settings_InstallationId);
        Button copyButton=SettingsKit.Button(Resources.Strings.Common_Copy,()=> { });
        // Each click restarts the timer, so the label reverts 1.5 seconds after the last click.
        DispatcherTimer timer=new() { Interval=CopiedFor };
        timer.Tick+=(_,_)=> { timer.Stop();copyButton.Content=Resources.Strings.Common_Copy; };
        copyButton.Click+=(_,_)=> { copy(install);copyButton.Content=Resources.Strings.QuickAccess_Copied;timer.Stop();timer.Start(); };
        Grid row=SettingsKit.Row(Resources.Strings.Settings_InstallationId,null,SettingsKit.Buttons(value,copyButton));
        TextBlock note=SettingsKit.Footer("");
        // Only CountInstallation changes update the note; changes raised on other threads are sent
        // to the note's dispatcher.
        void Changed(object? sender,System.ComponentModel.PropertyChangedEventArgs e) {if(e.PropertyName != nameof(Preferences.CountInstallation)) return;if(note.Dispatcher.CheckAccess()) Show();else note.Dispatcher.BeginInvoke(Show);}
        // When counting is off, the base note gets an extra sentence saying the id needs counting.
        void Show()=>note.Text=counting()?Resources.Strings.Settings_InstallationIdNote:Resources.Strings.Settings_InstallationIdNote+" "+Resources.Strings.Settings_InstallationIdNeedsCount;
        settings.PropertyChanged+=Changed;
        // Removing before adding keeps a single subscription across the initial add and repeated
        // Loaded and Unloaded cycles.
        note.Loaded+=(_,_)=> { settings.PropertyChanged-=Changed;settings.PropertyChanged+=Changed;Show(); };
        note.Unloaded+=(_,_)=>settings.PropertyChanged-=Changed;
        Show();
        Button review=SettingsKit.Button(Resources.Strings.Settings_WebReview,()=>open(WebReview.Address(WebReview.Page,AppLanguage.Code,install)));
        Button idea=SettingsKit.Button(Resources.Strings.Idea_Suggest,()=>open(WebIdea.Address(WebIdea.App,AppLanguage.Code,install)));
        StackPanel actions=SettingsKit.Buttons(review,idea);
        actions.HorizontalAlignment=HorizontalAlignment.Left;
        actions.Margin=new(0,12,0,0);
        return new UIElement[] { SettingsKit.Spacer(),SettingsKit.Card(row),note,actions};
    }
    static void CopyToClipboard(string text) {
        // Clipboard exceptions are swallowed; the button still shows the copied label.
        try { System.Windows.Clipboard.SetText(text); }
        catch(Exception) { }
    }
    static readonly TimeSpan CopiedFor=TimeSpan.FromSeconds(1.5);
}
