/*
 * Drives a game launcher window. On load it starts a background video, polls server health and the
 * published version every 30 seconds and, when a game folder exists, verifies the installed files
 * before enabling play. The flags busy, ready and closing gate the update and launch paths:
 * RunUpdate sets ready and manifest, Play requires both, and Render maps busy and ready onto the
 * buttons. Settings live in a per-user data folder and are saved through a temporary file. With
 * --qa, RunQa runs scripted scenarios that write JSON state files and PNG snapshots into a qa
 * folder beside the executable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Launcher.Models;
using Launcher.Services;
using WinForms = System.Windows.Forms;

namespace LanneRex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Either 0 or 1, so heroTimer can flip it with 1 - heroIndex.
        /// </summary>
        private int heroIndex;
        /// <summary>
        /// Per-user folder holding settings.json and launcher-wpf.log; the constructor creates it
        /// before anything reads or writes there.
        /// </summary>
        private readonly string 
        data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZentatroPT", "Launcher");
        private readonly JavaScriptSerializer 
        json = new JavaScriptSerializer();
        /// <summary>
        /// The health check and the version check share this client, with a 5-second timeout and a
        /// 64 KB response cap; OnClosing disposes it.
        /// </summary>
        private readonly HttpClient 
        http = new HttpClient { Timeout = TimeSpan.FromSeconds(5), MaxResponseContentBufferSize = 65536 };
        private readonly DispatcherTimer 
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// The command line; it is searched for --game-root, --qa and --qa-scenario.
        /// </summary>
        private readonly string[] args;
        private readonly DispatcherTimer 
        heroTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        private Settings settings;
        private UpdateService 
        updater;
        private LauncherConfiguration 
        config;
        /// <summary>
        /// Set only when RunUpdate succeeds and cleared at its start and in Error, so Play cannot
        /// launch from a stale or failed check.
        /// </summary>
        private PatchManifest 
        manifest;
        /// <summary>
        /// A new source is created for each update or launch and disposed in that operation's
        /// finally; CancelClick and OnClosing cancel it.
        /// </summary>
        private CancellationTokenSource 
        cancel;
        private VideoBackground 
        Film;
        /// <summary>
        /// busy is set while an update or launch runs. ready means the files were verified. closing
        /// blocks late UI writes once a close is accepted. refreshing stops metadata refreshes from
        /// overlapping. paused is the user's video choice. mediaFailed records that the video could
        /// not be created.
        /// </summary>
        private bool busy,
        ready,
        closing,
        refreshing,
        paused,
        mediaFailed;
        private int gamePid;
        /// <summary>
        /// Server version, or empty when unknown. After a successful RunUpdate it is replaced by
        /// the installed manifest's version.
        /// </summary>
        private string 
        published = "";
        /// <summary>
        /// Label of the last operation's outcome; it is only read when QA state files are written.
        /// </summary>
        private string 
        phase = "idle";
        /// <summary>
        /// True when the last RunUpdate used the manifest read from the game folder instead of one
        /// produced by the updater.
        /// </summary>
        private bool 
        usingBundle;
        /// <summary>
        /// The game directory is chosen in increasing priority: saved setting, then the launcher's
        /// own folder if it holds game.exe, then the value after --game-root. The last source that
        /// applies wins.
        /// </summary>
        public MainWindow(string[] arguments)
        {
            InitializeComponent();
            args=arguments;
            Directory.CreateDirectory(data);
            settings=ReadSettings();
            string app=AppDomain.CurrentDomain.BaseDirectory;
            if(File.Exists(Path.Combine(app,"game.exe")))settings.GameDirectory=app;
            int portable=Array.IndexOf(args,"--game-root");
            // The bound check ignores a trailing --game-root with no value. GetFullPath resolves a
            // relative value against the current working directory.
            if(portable>=0&&portable+1<args.Length)settings.GameDirectory=Path.GetFullPath(args[portable+1]);
            // The first artwork appears without a fade. Each later tick toggles the index between
            // 0 and 1.
            SelectHero(0,false);heroTimer.Tick+=(s,e)=>SelectHero(1-heroIndex,true);

            if(Directory.Exists(settings.GameDirectory))StatusText.Text="Confira os arquivos para iniciar.";
            timer.Tick+=async(s,e)=>await RefreshMetadata();
            Loaded+=OnLoaded;Closing+=OnClosing;
            // The video stays paused while minimized or while the user has paused it, so restoring
            // does not override the user's pause. The hero timer stops while minimized and
            // restarts on restore unless the window is closing.
            StateChanged+=(s,e)=>{if(Film!=null)Film.Pause(WindowState==WindowState.Minimized||paused);if(WindowState==WindowState.Minimized)heroTimer.Stop();else if(!closing)heroTimer.Start();};Render();
        }
        /// <summary>
        /// A missing file, a parse error, a null result or any I/O failure all produce default
        /// Settings, so a corrupt file silently resets them.
        /// </summary>
        private Settings ReadSettings()
        {
            try
            {
                string f=Path.Combine(data,"settings.json");
                return File.Exists(f)?json.Deserialize<Settings>(File.ReadAllText(f))??new Settings():new Settings();
            }catch{return new Settings();}
        }
        /// <summary>
        /// Writes to settings.json.tmp first and then swaps it in. File.Replace needs an existing
        /// target, hence the Move branch for the first save. Exceptions reach the caller.
        /// </summary>
        private void SaveSettings()
        {
            string f=Path.Combine(data,"settings.json"),tmp=f+".tmp";
            File.WriteAllText(tmp,json.Serialize(settings));
            if(File.Exists(f))File.Replace(tmp,f,null);else File.Move(tmp,f);
        }
        /// <summary>
        /// Metadata is refreshed before the startup verification so that published is known when
        /// RunUpdate chooses between the bundled and the updater manifest. QA runs last, after
        /// startup verification.
        /// </summary>
        private async void OnLoaded(object sender,RoutedEventArgs e)
        {
            string local=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Assets","background.mp4");
            try
            {
                Image image=new Image{Stretch=Stretch.UniformToFill};
                VideoLayer.Children.Add(image);
                // The local Assets/background.mp4 is preferred. If it is absent, a remote trailer
                // is streamed. Any exception here disables both video buttons instead of failing
                // the load.
                Film=new VideoBackground(image,File.Exists(local)?new Uri(local).AbsoluteUri:"https://static.subagames.com/PT1/images/home/pt1_trailer.mp4");
                Film.Play();
            }
            catch(Exception ex){mediaFailed=true;PauseButton.Content="Vídeo indisponível";PauseButton.ToolTip=ex.Message;PauseButton.IsEnabled=false;SoundButton.IsEnabled=false;}
            timer.Start();heroTimer.Start();
            await RefreshMetadata();
            // startup=true lets RunUpdate report an InvalidDataException wrapping another
            // InvalidDataException as "update required" rather than as an error.
            if(!closing&&Directory.Exists(settings.GameDirectory))await RunUpdate(true,true);
            if(Array.IndexOf(args,"--qa")>=0)await RunQa();
        }
        /// <summary>
        /// Returns true or false only when the response is a JSON object with a boolean "game"
        /// entry. Other shapes, network errors and timeouts all give null, which is shown as
        /// unavailable.
        /// </summary>
        private async System.Threading.Tasks.Task<bool?> Online()
        {
            try
            {
                var response=json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(await http.GetStringAsync("https://game-portal.example/api/health"));
                object value;return response!=null&&response.TryGetValue("game",out value)&&value is bool?(bool)value:(bool?)null;
            }catch{return null;}
        }
        /// <summary>
        /// version.txt is resolved relative to ManifestUrl using standard Uri rules: a base path
        /// /patch/manifest.json gives /patch/version.txt, but /patch without a trailing slash gives
        /// /version.txt. The text is trimmed and a leading BOM removed. Only 1 to 9 digits with no
        /// leading zero pass, so "1042" is kept while "0042" or "1.2" give "". Any exception also
        /// gives "".
        /// </summary>
        private async System.Threading.Tasks.Task<string> Published()
        {
            try
            {
                LauncherConfiguration.RequireHttps(settings.ManifestUrl);
                string v=(await http.GetStringAsync(new Uri(new Uri(settings.ManifestUrl),"version.txt"))).Trim().TrimStart('\uFEFF');
                return System.Text.RegularExpressions.Regex.IsMatch(v,"^[1-9][0-9]{0,8}$")?v:"";
            }catch{return "";}
        }
        private async System.Threading.Tasks.Task RefreshMetadata()
        {
            // The guard stops a timer tick from starting a second refresh while the call from
            // OnLoaded is still awaiting.
            if(refreshing||closing) return;refreshing=true;
            try
            {
                // Both requests run concurrently. closing is checked again after the await because
                // the window may close meanwhile.
                var onlineTask=Online();var versionTask=Published();
                await System.Threading.Tasks.Task.WhenAll(onlineTask,versionTask);
                if(closing) return;
                // true, false and null map to online, offline and unavailable, each with its own
                // colour.
                OnlineText.Text=onlineTask.Result==true?"● Online":onlineTask.Result==false?"● Offline":"● Indisponível";
                OnlineText.Foreground=new SolidColorBrush(onlineTask.Result==true?Color.FromRgb(99,216,149):onlineTask.Result==false?Color.FromRgb(227,121,121):Color.FromRgb(173,147,144));
                published=versionTask.Result;
                VersionText.Text=published.Length>0?"Versão "+published:"Versão —";
                // A verified client loses ready when the server publishes a different version. In
                // bundle mode only a version IsNewer reports counts. The else branch restores the
                // installed bundle version in the label, which the line above had overwritten with
                // the server version.
                if(!busy&&ready&&manifest!=null&&published.Length>0&&(usingBundle?BundledManifest.IsNewer(published,manifest.Version):published!=manifest.Version)){ready=false;StatusText.Text="Nova versão disponível. Clique em Atualizar.";Render();}
                else if(ready&&usingBundle)VersionText.Text="Versão "+manifest.Version;
            }
            finally{refreshing=false;}
        }
        /// <summary>
        /// If the game folder is missing, the user is asked to pick one. Cancelling throws
        /// OperationCanceledException, which RunUpdate reports as a cancellation. A folder without
        /// game.exe throws InvalidOperationException, which goes to Error. A new pick disposes the
        /// current updater so it is rebuilt for the new path; otherwise the existing one is reused.
        /// </summary>
        private void RequireUpdater()
        {
            if(!Directory.Exists(settings.GameDirectory))
            {
                using(var d=new WinForms.FolderBrowserDialog{Description="Localize a pasta do cliente completo que contém game.exe"})
                {if(d.ShowDialog()!=WinForms.DialogResult.OK)throw new OperationCanceledException();
                    string picked=Path.GetFullPath(d.SelectedPath);
                    if(!File.Exists(Path.Combine(picked,"game.exe")))throw new InvalidOperationException("A pasta selecionada não contém game.exe.");settings.GameDirectory=picked;SaveSettings();updater?.Dispose();updater=null;}
            }
            if(updater!=null)return;
            // Play later passes config to LauncherSession, so it must be set whenever an updater
            // exists.
            config=new LauncherConfiguration{Title="ZentatroPT",ManifestUrl=settings.ManifestUrl,GameExecutable="game.exe",GameArguments="auto",WebsiteUrl="https://game-portal.example/"};
            updater=new UpdateService(settings.GameDirectory,config,null);
        }
        private void Render()
        {
            if(closing) return;
            PrimaryButton.IsEnabled=!busy;PrimaryButton.Content=ready?"JOGAR":"ATUALIZAR";
            VerifyButton.IsEnabled=!busy;CancelButton.Visibility=busy?Visibility.Visible:Visibility.Collapsed;
        }
        /// <summary>
        /// A Progress&lt;T&gt; created on the UI thread posts its callbacks back to that thread, so
        /// controls can be set here. The bar value is clamped to 0..100 but the text shows the raw
        /// percent. Example: 52428800 of 104857600 bytes at 2097152 B/s shows "50.0 / 100.0 MB ·
        /// 2.0 MB/s", formatted with the current culture's decimal separator.
        /// </summary>
        private void ProgressChanged(UpdateProgress p)
        {
            if(closing) return;Progress.Value=Math.Max(0,Math.Min(100,p.Percent));PercentText.Text=p.Percent+"%";StatusText.Text=p.Status;
            DetailText.Text=p.File??"";DetailText.ToolTip=p.File??"";
            TransferText.Text=p.TotalBytes>0?(p.DownloadedBytes/1048576.0).ToString("0.0")+" / "+(p.TotalBytes/1048576.0).ToString("0.0")+" MB"+(p.BytesPerSecond>0?"  ·  "+(p.BytesPerSecond/1048576.0).ToString("0.0")+" MB/s":""):"";
        }
        /// <summary>
        /// ready and manifest are cleared before anything else, so any failure leaves Play
        /// disabled. busy is set only after RequireUpdater, because the folder dialog may throw
        /// first. An InvalidDataException wrapping another one is reported as "update required"
        /// only when startup is true; otherwise it is a general error.
        /// </summary>
        private async System.Threading.Tasks.Task RunUpdate(bool verify,bool startup=false)
        {
            if(busy||closing)return;ready=false;manifest=null;
            try
            {
                RequireUpdater();busy=true;phase=verify?"verify":"update";cancel=new CancellationTokenSource();Progress.Value=0;PercentText.Text="0%";
                StatusText.Text=verify?"Conferindo integridade":"Preparando atualização";DetailText.Text="";TransferText.Text="";Render();
                var progress=new Progress<UpdateProgress>(ProgressChanged);
                PatchManifest bundled=BundledManifest.Read(settings.GameDirectory,updater);
                // The bundled manifest is used when the game folder provides one and the server
                // version is not newer than it. Otherwise the updater either verifies or
                // downloads, depending on verify.
                usingBundle=bundled!=null&&!BundledManifest.IsNewer(published,bundled.Version);
                if(usingBundle)
                {
                    await updater.VerifyForLaunchAsync(bundled,progress,cancel.Token);
                    manifest=bundled;
                }
                else
                    manifest=verify?await updater.VerifyInstalledAsync(progress,cancel.Token):await updater.UpdateAsync(progress,cancel.Token);
                // On success the version label switches from the server's version to the installed
                // manifest's version.
                ready=true;phase="ready";Progress.Value=100;PercentText.Text="100%";IntegrityText.Text="INTEGRIDADE VERIFICADA";
                StatusText.Text="Tudo pronto para jogar.";DetailText.Text=manifest.Files.Count+" arquivos conferidos · Cliente atualizado";TransferText.Text="";published=manifest.Version;VersionText.Text="Versão "+published;
                // The finally block still runs after this return, clearing busy and re-rendering
                // the buttons.
                return;
            }
            catch(OperationCanceledException)
            {ready=false;phase="cancelled";StatusText.Text="Operação cancelada. Atualize para continuar.";}
            catch(InvalidDataException ex)when(startup&&ex.InnerException is InvalidDataException)
            {phase="update-required";StatusText.Text="Atualização necessária. Clique em Atualizar.";DetailText.Text="Há arquivos pendentes no cliente.";}
            catch(Exception ex){Error(ex);}
            finally{busy=false;cancel?.Dispose();cancel=null;Render();}
        }
        /// <summary>
        /// The manifest files are checked again immediately before launch. The Process object is
        /// disposed once its Id is captured, which does not end the game. After a successful start
        /// the window closes; any failure instead leaves it open with the buttons re-rendered.
        /// </summary>
        private async System.Threading.Tasks.Task Play()
        {
            if(busy||!ready||manifest==null||closing)return;
            bool started=false;
            try
            {
                busy=true;phase="launch";cancel=new CancellationTokenSource();
                StatusText.Text="Validando antes de iniciar";Render();
                await updater.VerifyForLaunchAsync(manifest,new Progress<UpdateProgress>(ProgressChanged),cancel.Token);
                // A cancel requested after the verification finished still stops the launch here.
                cancel.Token.ThrowIfCancellationRequested();
                using(Process process=await LauncherSession.StartAsync(settings.GameDirectory,config,cancel.Token,10000))
                {
                    gamePid=process.Id;started=true;phase="launched";
                    Progress.Value=100;PercentText.Text="100%";StatusText.Text="Jogo iniciado.";DetailText.Text="Processo "+gamePid;
                }
            }
            catch(OperationCanceledException)
            {ready=false;phase="cancelled";StatusText.Text="Inicialização cancelada.";}
            catch(Exception ex)
            {Error(ex);}
            finally
            {
                // busy is cleared before Close so that OnClosing accepts the close instead of
                // refusing it.
                busy=false;cancel?.Dispose();cancel=null;
                // The nested finally closes the window even if writing the QA state throws.
                if(started){try{WriteQaState("play");}finally{Close();}}
                else Render();
            }
        }
        /// <summary>
        /// Clearing ready and manifest forces a new verification before play. A failure to write
        /// the log is ignored so the message still appears.
        /// </summary>
        private void Error(Exception ex)
        {
            ready=false;manifest=null;phase="error";StatusText.Text="Não foi possível concluir";DetailText.Text=ex.Message;DetailText.ToolTip=ex.Message;
            try
            {
                string log=Path.Combine(data,"launcher-wpf.log");
                File.AppendAllText(log,DateTimeOffset.Now.ToString("o")+" "+ex+Environment.NewLine);
            }catch{}
            Render();
        }
        /// <summary>
        /// The primary button launches when ready; otherwise it updates without verify-only mode.
        /// </summary>
        private async void PrimaryClick(object s,RoutedEventArgs e){if(ready)await Play();else await RunUpdate(false,false);}
        private async void VerifyClick(object s,RoutedEventArgs e){await RunUpdate(true,false);}
        private void CancelClick(object s,RoutedEventArgs e){cancel?.Cancel();}
        /// <summary>
        /// While busy, the close is refused and the running operation is cancelled, so the user
        /// must close again. Otherwise closing is set first, so pending async continuations stop
        /// touching the UI, and then the timers, video, HTTP client and updater are released.
        /// </summary>
        private void OnClosing(object s,System.ComponentModel.CancelEventArgs e)
        {
            if(busy){e.Cancel=true;cancel?.Cancel();StatusText.Text="Cancelando operação. Feche novamente após concluir.";}
            else {closing=true;timer.Stop();heroTimer.Stop();Film?.Dispose();http.Dispose();updater?.Dispose();}
        }
        /// <summary>
        /// With animate, opacities cross-fade over 550 ms. Without it, any running animation is
        /// removed first, because an active animation's value would override the local Opacity.
        /// </summary>
        private void SelectHero(int index,bool animate)
        {
            heroIndex = index;
            Image[] images = { FighterArt, PikemanArt };
            for (int i = 0; i < images.Length; i++)
            {
                double value = i == index ? 1 : 0;
                if (animate)
                    images[i].BeginAnimation(OpacityProperty, new DoubleAnimation(value, TimeSpan.FromMilliseconds(550)) { EasingFunction = new QuadraticEase{EasingMode=EasingMode.EaseInOut} });
                else
                {
                    images[i].BeginAnimation(OpacityProperty, null);
                    images[i].Opacity = value;
                }
            }
            // FindResource throws if no resource named Gold is reachable from this window.
            Brush gold = (Brush)FindResource("Gold");
            Brush muted = new SolidColorBrush(Color.FromRgb(92,72,51));
            FighterChoice.BorderBrush = index == 0 ? gold : muted;
            FighterChoice.Foreground = index == 0 ? gold : Brushes.Silver;
            PikemanChoice.BorderBrush = index == 1 ? gold : muted;
            PikemanChoice.Foreground = index == 1 ? gold : Brushes.Silver;
        }
        private void ChooseFighter(object s, RoutedEventArgs e)
        {
            // Stopping and restarting the timer makes the next automatic switch come a full 8
            // seconds after the click.
            heroTimer.Stop();
            SelectHero(0, true);
            if (!closing && WindowState != WindowState.Minimized)
                heroTimer.Start();
        }
        private void ChoosePikeman(object s, RoutedEventArgs e)
        {
            heroTimer.Stop();
            SelectHero(1, true);
            if (!closing && WindowState != WindowState.Minimized)
                heroTimer.Start();
        }
        /// <summary>
        /// Requiring ClickCount == 1 keeps a double click from calling DragMove a second time.
        /// </summary>
        private void DragTitle(object s,MouseButtonEventArgs e){if(e.ChangedButton==MouseButton.Left&&e.ClickCount==1)DragMove();}
        private void Minimize(object s,RoutedEventArgs e){WindowState=WindowState.Minimized;}
        private void CloseClick(object s,RoutedEventArgs e){Close();}
        /// <summary>
        /// The paused flag is also read by the StateChanged handler, so a restore keeps the user's
        /// pause.
        /// </summary>
        private void ToggleVideo(object s,RoutedEventArgs e){if(Film==null)return;paused=!paused;Film.Pause(paused);PauseButton.Content=paused?"Retomar vídeo":"Pausar vídeo";}
        private void ToggleSound(object s,RoutedEventArgs e){if(Film==null)return;Film.ToggleMute();SoundButton.Content=Film.Muted?"Ativar som":"Silenciar";}
        /// <summary>
        /// Shell execution hands the address to the system's default handler. A failure goes
        /// through Error, which also clears ready.
        /// </summary>
        private void Open(string url){try{Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}catch(Exception ex){Error(ex);}}
        private void Website(object s,RoutedEventArgs e){Open("https://game-portal.example/");}
        private void Rankings(object s,RoutedEventArgs e){Open("https://game-portal.example/ranking.php");}
        private void Clans(object s,RoutedEventArgs e){Open("https://game-portal.example/listaclan.php");}
        private void Discord(object s,RoutedEventArgs e){Open("https://discord.gg/INVITE_CODE");}
        private void Account(object s,RoutedEventArgs e){Open("https://game-portal.example/painel.php");}
        private string QaFolder{get{return Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"qa");}}
        /// <summary>
        /// Does nothing without --qa. Otherwise it writes the window's phase, flags, texts, video
        /// counters and size to qa/&lt;stage&gt;.json.
        /// </summary>
        private void WriteQaState(string stage)
        {
            if(Array.IndexOf(args,"--qa")<0)return;
            Directory.CreateDirectory(QaFolder);
            File.WriteAllText(Path.Combine(QaFolder,stage+".json"),json.Serialize(new{phase,ready,busy,percent=Progress.Value,status=StatusText.Text,detail=DetailText.Text,root=settings.GameDirectory,version=VersionText.Text,server=OnlineText.Text,hero=heroIndex==0?"Lutador":"Pikeman",unsigned=0,mediaReady=Film!=null&&Film.Frames>0,mediaFailed=mediaFailed||Film!=null&&Film.Failed,mediaTime=Film!=null?Film.Time/1000.0:0.0,frames=Film!=null?Film.Frames:0L,branding=FindName("FolderButton")==null&&FindName("RootText")==null,width=ActualWidth,height=ActualHeight,resize=ResizeMode.ToString(),gamePid}));
        }
        /// <summary>
        /// UpdateLayout runs first so pending layout is included. The bitmap is rendered at 96 DPI,
        /// with the pixel size taken from ActualWidth and ActualHeight.
        /// </summary>
        private void Snapshot(string name)
        {
            if(Array.IndexOf(args,"--qa")<0)return;
            UpdateLayout();
            RenderTargetBitmap bitmap=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);
            bitmap.Render(this);
            PngBitmapEncoder encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
            Directory.CreateDirectory(QaFolder);using(var stream=File.Create(Path.Combine(QaFolder,name+".png")))encoder.Save(stream);
        }
        /// <summary>
        /// The scenario defaults to preview, which only produces the initial state and snapshot.
        /// Any exception goes to Error and then writes qa-error.json.
        /// </summary>
        private async System.Threading.Tasks.Task RunQa()
        {
            try
            {
                await System.Threading.Tasks.Task.Delay(1500);WriteQaState("initial");Snapshot("initial");
                int s=Array.IndexOf(args,"--qa-scenario");string scenario=s>=0&&s+1<args.Length?args[s+1]:"preview";
                if(scenario=="heroes")
                {
                    await RunUpdate(true,false);
                    // Waits up to 80 × 250 ms = 20 s for the video to report at least 5 frames.
                    for(int i=0;i<80&&(Film==null||Film.Frames<5);i++)await System.Threading.Tasks.Task.Delay(250);
                    FighterChoice.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    await System.Threading.Tasks.Task.Delay(700);heroTimer.Stop();
                    bool fighterOk=heroIndex==0&&FighterArt.Opacity>.98&&PikemanArt.Opacity<.02;WriteQaState("heroes-fighter");Snapshot("heroes-fighter");
                    PikemanChoice.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    await System.Threading.Tasks.Task.Delay(700);heroTimer.Stop();
                    bool pikeOk=heroIndex==1&&PikemanArt.Opacity>.98&&FighterArt.Opacity<.02;WriteQaState("heroes-pikeman");Snapshot("heroes-pikeman");
                    FighterChoice.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    // 8.5 s exceeds the 8-second hero interval after the click restarted the
                    // timer, so one automatic switch from fighter to pikeman is expected.
                    await System.Threading.Tasks.Task.Delay(8500);
                    bool autoOk=heroIndex==1;heroTimer.Stop();
                    var root=(FrameworkElement)Content;
                    // Hit-tests the button's centre and walks up the visual parents. The button
                    // counts as clickable only if it, or a child of it, is topmost at that point.
                    Point center=PrimaryButton.TranslatePoint(new Point(PrimaryButton.ActualWidth/2,PrimaryButton.ActualHeight/2),root);
                    DependencyObject hit=root.InputHitTest(center) as DependencyObject;bool clickable=false;
                    for(;hit!=null;hit=VisualTreeHelper.GetParent(hit))if(hit==PrimaryButton){clickable=true;break;}
                    File.WriteAllText(Path.Combine(QaFolder,"heroes-results.json"),json.Serialize(new{fighterOk,pikemanOk=pikeOk,autoOk,primaryClickable=clickable,updateReady=ready,unsigned=0,mediaFrames=Film!=null?Film.Frames:0L,artBehindPrimary=!HeroArtLayer.IsHitTestVisible}));
                }
                if(scenario=="premium")
                {
                    await RunUpdate(true,false);
                    for(int i=0;i<80&&(Film==null||Film.Frames<5);i++)await System.Threading.Tasks.Task.Delay(250);
                    WriteQaState("premium");Snapshot("premium");
                    var layout=(FrameworkElement)Content;
                    bool fits=true;
                    foreach(var name in new[]{"PrimaryButton","VerifyButton","Progress","StatusText","OnlineText","VersionText"})
                    {
                        var element=(FrameworkElement)FindName(name);
                        Point p=element.TranslatePoint(new Point(),layout);
                        // Each element must lie inside the root content, with 1 pixel of tolerance
                        // for rounding.
                        fits=fits&&p.X>=0&&p.Y>=0&&p.X+element.ActualWidth<=layout.ActualWidth+1&&p.Y+element.ActualHeight<=layout.ActualHeight+1;
                    }
                    Point center=PrimaryButton.TranslatePoint(new Point(PrimaryButton.ActualWidth/2,PrimaryButton.ActualHeight/2),layout);
                    DependencyObject hit=layout.InputHitTest(center) as DependencyObject;bool clickable=false;
                    for(;hit!=null;hit=VisualTreeHelper.GetParent(hit))if(hit==PrimaryButton){clickable=true;break;}
                    File.WriteAllText(Path.Combine(QaFolder,"premium-layout.json"),json.Serialize(new{fits,primaryClickable=clickable,unsigned=0,mediaFrames=Film!=null?Film.Frames:0L,ready}));
                }
                if(scenario=="verify"||scenario=="play")
                {
                    await RunUpdate(true,false);WriteQaState("verified");Snapshot("verified");
                    if(scenario=="play")await Play();
                }
                if(scenario=="video"||scenario=="video-play")
                {
                    for(int i=0;i<80&&(Film==null||Film.Frames<10);i++)await System.Threading.Tasks.Task.Delay(250);
                    if(Film==null||Film.Frames<10||Film.Failed)throw new Exception("Vídeo real não apresentou quadros");
                    long first=Film.Time;Snapshot("video-first");await System.Threading.Tasks.Task.Delay(1500);long second=Film.Time;Snapshot("video-second");
                    if(second<=first)throw new Exception("Vídeo não avançou");
                    ToggleVideo(null,null);await System.Threading.Tasks.Task.Delay(350);long stopped=Film.Time;
                    // Time values are divided by 1000 in the QA state. Here a change under 150
                    // counts as paused.
                    await System.Threading.Tasks.Task.Delay(700);bool pauseOk=Math.Abs(Film.Time-stopped)<150;
                    if(!pauseOk)throw new Exception("Pausa não funcionou");
                    ToggleVideo(null,null);await System.Threading.Tasks.Task.Delay(900);bool resumeOk=Film.Time>stopped;
                    if(!resumeOk)throw new Exception("Retomada não funcionou");
                    ToggleSound(null,null);await System.Threading.Tasks.Task.Delay(200);bool soundOk=!Film.Muted;
                    ToggleSound(null,null);await System.Threading.Tasks.Task.Delay(200);soundOk=soundOk&&Film.Muted;
                    if(!soundOk)throw new Exception("Controle de som não funcionou");
                    WindowState=WindowState.Minimized;await System.Threading.Tasks.Task.Delay(400);long minimized=Film.Time;await System.Threading.Tasks.Task.Delay(500);
                    bool minimizeOk=Math.Abs(Film.Time-minimized)<150;WindowState=WindowState.Normal;await System.Threading.Tasks.Task.Delay(700);minimizeOk=minimizeOk&&Film.Time>minimized;
                    if(!minimizeOk)throw new Exception("Pausa ao minimizar falhou");
                    if(Film.Length<5000)throw new Exception("Duração do vídeo indisponível");
                    // Seeks to 1200 before the end. A later time between 0 and 8000 within 20 s
                    // confirms that playback wrapped around to the start.
                    Film.Seek(Film.Length-1200);bool loopOk=false;
                    for(int i=0;i<80;i++){await System.Threading.Tasks.Task.Delay(250);if(Film.Time>0&&Film.Time<8000){loopOk=true;break;}}
                    if(!loopOk)throw new Exception("Repetição do vídeo não confirmada");
                    await RunUpdate(true,false);WriteQaState("video-verified");Snapshot("video-verified");
                    File.WriteAllText(Path.Combine(QaFolder,"video-controls.json"),json.Serialize(new{first,second,pauseOk,resumeOk,soundOk,nativeMuted=Film.NativeMuted,audioTracks=Film.AudioTracks,minimizeOk,loopOk,finalFrames=Film.Frames,ready,branding=FindName("FolderButton")==null&&FindName("RootText")==null}));
                    if(scenario=="video-play")await Play();
                }
                if(scenario=="repair")
                {
                    // The repair scenario overwrites a game file, so it only runs in a folder
                    // whose name ends in qa-client-wpf.
                    if(!settings.GameDirectory.EndsWith("qa-client-wpf",StringComparison.OrdinalIgnoreCase))throw new Exception("Reparo QA exige pasta isolada qa-client-wpf");
                    await RunUpdate(false,false);WriteQaState("download");Snapshot("download");
                    if(!ready)throw new Exception("Download QA falhou");
                    string file=SafePath.Resolve(settings.GameDirectory,"image/ZentatroPT/PartyFinder/classes/Fighter.png");
                    File.WriteAllText(file,"qa-tamper");
                    // After the file is tampered with, verification must fail and leave ready
                    // false. The download that follows must restore the file.
                    await RunUpdate(true,false);WriteQaState("tamper");
                    if(ready)throw new Exception("Tamper não bloqueado");
                    await RunUpdate(false,false);WriteQaState("repair");Snapshot("repair");
                }
            }catch(Exception ex){Error(ex);WriteQaState("qa-error");}
        }
    }
}
