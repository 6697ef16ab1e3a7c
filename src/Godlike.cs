/*
 * Runs a WPF launcher whose window is loaded from embedded XAML and starts locked behind a sign-in
 * gate. Connect asks the site for a device code, opens the browser and polls until it gets a
 * bearer token. After that, Gate and Page unlock the UI, Refresh loads the news feed, and
 * MonitorLogin rechecks the session every 30 seconds. Launch validates the session before it
 * starts the game launcher. Two counters keep stale async work out: generation for sign-in and
 * session loops, revision for feed loads. Lock bumps both, clears all session state and tells the
 * server to drop the old token or pending device.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Markup;
using System.Windows.Shapes;
using System.Reflection;
using Path = System.IO.Path;

public class Godlike
{
    /// <summary>
    /// Loopback feed root, used only by the --check self-test in Main.
    /// </summary>
    private const string Local = "http://127.0.0.1:4173/";
    private const string DefaultSite = "https://app.launcher-site.example/";
    private const string Minecraft = "https://www.minecraft.net/download";
    /// <summary>
    /// Version shown in the offline announcement when the feed cannot be read.
    /// </summary>
    private const string Current = "1.1.0";
    private const string site = "https://app.launcher-site.example/";
    private Window window;
    private bool online;
    private bool minimize;
    /// <summary>
    /// Incremented by each Refresh and by Lock, so a feed result that comes back after a newer
    /// request or a sign-out is discarded.
    /// </summary>
    private int revision;
    private Announcement info;
    /// <summary>
    /// Shared client for all sign-in API calls: no cookies, no redirects, a 9 second timeout and an
    /// 8 KB cap on response bodies.
    /// </summary>
    private static readonly HttpClient authClient = new HttpClient(new HttpClientHandler{UseCookies=false,AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(9),MaxResponseContentBufferSize=8192};
    /// <summary>
    /// Bearer token of the signed-in session; null means locked, and Page, Started and Launch all
    /// check it.
    /// </summary>
    private string grant;
    private string deviceId;
    private string browserRoute;
    private string accountName;
    /// <summary>
    /// Incremented by every Connect attempt, by Lock and on window close; async sign-in and monitor
    /// loops compare their captured value to it and stop once it changes.
    /// </summary>
    private int generation;
    /// <summary>
    /// Set while Launch awaits validation, so repeated clicks cannot start overlapping launches.
    /// </summary>
    private bool checking;
    private readonly string prefs=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GodlikeLauncher","settings.txt");
    /// <summary>
    /// Name of the visible view; "Locked" is set only by Lock and is not a real Page view.
    /// </summary>
    private string page="Play";
    private bool motion=true;
    private DispatcherTimer timer=new DispatcherTimer();

    private static Stream Embedded(string name){
        return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
    }
    /// <summary>
    /// Finds named elements in the loaded XAML; the cast throws if the element has another type,
    /// and Get returns null if the name is missing.
    /// </summary>
    private T Get<T>(string name) where T:FrameworkElement{
        return (T)window.FindName(name);
    }
    private TextBlock Text(string n){ return Get<TextBlock>(n); }
    private Button Btn(string n){ return Get<Button>(n); }
    private void Action(string n, Action fn){
        Btn(n).Click += delegate { fn(); };
    }

    private static Uri Base(string raw){
        Uri u;
        if(!Uri.TryCreate(raw.Trim(),UriKind.Absolute,out u) || u.UserInfo!="" || u.Query!="" || u.Fragment!="" || u.AbsolutePath!="/" ||
            !(u.Scheme=="https" || (u.IsLoopback && u.Scheme=="http"))){ return null; }
        return u;
    }
    /// <summary>
    /// A missing or short file throws and is swallowed, so the defaults stay (motion on, minimize
    /// off); a file with only two lines still sets motion.
    /// </summary>
    private void LoadSettings(){
        try{
            string[] lines=File.ReadAllLines(prefs);
            motion=lines[1]=="on";
            minimize=lines[2]=="on";
        } catch {}
    }
    /// <summary>
    /// Reads the checkboxes first, so the timer and later launches use the new values even if the
    /// disk write fails.
    /// </summary>
    private void Save(){
        motion=Get<CheckBox>("Effects").IsChecked==true;
        minimize=Get<CheckBox>("MinimizeAfter").IsChecked==true;
        if(motion){ timer.Start(); } else { timer.Stop(); }
        // Reloads the feed first, so the saved or failed message below replaces its status text.
        Refresh();
        try{
            Directory.CreateDirectory(Path.GetDirectoryName(prefs));
            File.WriteAllLines(prefs,new[]{site,motion?"on":"off",minimize?"on":"off"});
            Text("Message").Text="Настройки сохранены.";
        } catch { Text("Message").Text="Не удалось сохранить настройки на диске."; }
    }
    private static Announcement Offline(){
        return new Announcement{product="Godlike",version=Current,title="Godlike для Windows",body="Сейчас не удалось обновить новости сайта."};
    }

    /// <summary>
    /// Downloads godlike-launcher.json from the site root and rejects anything that is not a
    /// well-formed announcement. Network, size and parse errors, and bad content, all reach the
    /// caller as exceptions.
    /// </summary>
    private static async Task<Announcement> ReadFeed(string root){
        using(var handler=new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false})
        using(var client=new HttpClient(handler)){
            client.Timeout=TimeSpan.FromSeconds(6);
            client.MaxResponseContentBufferSize=16384;
            string json=await client.GetStringAsync(new Uri(Base(root),"godlike-launcher.json"));
            var serializer=new JavaScriptSerializer{MaxJsonLength=16384};
            var info=serializer.Deserialize<Announcement>(json);
            Version version;
            // Required: product "Godlike", a version that parses, a title of 1–55 characters and a
            // body of 1–360 characters, neither blank.
            if(info==null || info.product!="Godlike" || !Version.TryParse(info.version,out version)
                || string.IsNullOrWhiteSpace(info.title) || info.title.Length>55
                || string.IsNullOrWhiteSpace(info.body) || info.body.Length>360){ throw new InvalidDataException(); }
            return info;
        }
    }

    /// <summary>
    /// Fetches the feed and, if no newer Refresh or Lock happened meanwhile, updates status text,
    /// dot colour and news header. A failed fetch shows the offline announcement.
    /// </summary>
    private async void Refresh(){
        int turn=++revision;
        Text("Status").Text="Проверка связи…";
        if(page=="Settings") Text("Message").Text=Text("Status").Text;
        Announcement next;
        bool ok;
        try { next=await ReadFeed(site); ok=true; } catch { next=Offline(); ok=false; }
        // A newer Refresh or a Lock has bumped revision, so this result is stale and must not
        // overwrite the UI.
        if(turn!=revision) return;
        online=ok;
        info=next;
        Text("Status").Text=online?"Сайт подключён   ·   "+Base(site).Host:"Не удалось обновить новости";
        Text("Status").ToolTip=site;
        Get<Ellipse>("Dot").Fill=online?Brushes.White:Brushes.Gray;
        Text("NewsTitle").Text=info.title;
        Text("NewsTag").Text=(online?"Н О В О С Т И":"Л А У Н Ч Е Р")+"    /    "+info.version;
        // Re-renders the News page only if it is open, so the body shown matches the new info.
        if(page=="News") Page("News");
        // Keeps a message that Save wrote while the feed was loading.
        if(page=="Settings" && Text("Message").Text=="Проверка связи…") Text("Message").Text=Text("Status").Text;
    }
    private void Browse(string url){
        try {
            Process.Start(new ProcessStartInfo(url){UseShellExecute=true});
        } catch {
            MessageBox.Show(window,"Не удалось открыть страницу в браузере.","Godlike");
        }
    }
    private void Open(string route){
        Browse(new Uri(Base(site),route).AbsoluteUri);
    }
    /// <summary>
    /// Searches the shell AppsFolder by display name and accepts a match only if its path begins
    /// with the fixed package prefix, or ends in MinecraftLauncher.exe and exists on disk. Any COM
    /// failure falls through to the Program Files search, x86 folder first. If nothing starts, it
    /// shows the Install page.
    /// </summary>
    private void LaunchOfficial(){
        try {
            Type type=Type.GetTypeFromProgID("Shell.Application");
            dynamic shell=Activator.CreateInstance(type);
            dynamic apps=shell.NameSpace("shell:AppsFolder");
            if(apps!=null){
                foreach(dynamic app in apps.Items()){
                    string name=app.Name;
                    if(!string.Equals(name,"Minecraft Launcher",StringComparison.OrdinalIgnoreCase)) continue;
                    string path=app.Path;
                    bool packaged=path!=null && path.StartsWith("Microsoft.4297127D64EC6_8wekyb3d8bbwe!",StringComparison.OrdinalIgnoreCase);
                    bool classic=path!=null && path.EndsWith("\\MinecraftLauncher.exe",StringComparison.OrdinalIgnoreCase) && File.Exists(path);
                    if(packaged || classic){
                        app.InvokeVerb();
                        Started();
                        return;
                    }
                }
            }
        } catch {}

        foreach(var folder in new[]{Environment.SpecialFolder.ProgramFilesX86,Environment.SpecialFolder.ProgramFiles}){
            string root=Environment.GetFolderPath(folder);
            if(string.IsNullOrEmpty(root)) continue;
            string launcher=Path.Combine(root,"Minecraft Launcher","MinecraftLauncher.exe");
            if(File.Exists(launcher)){
                try {
                    Process.Start(new ProcessStartInfo(launcher){UseShellExecute=true});
                    Started();
                } catch {
                    continue;
                }
                return;
            }
        }

        Page("Install");
    }
    /// <summary>
    /// Disables Launch for 3.2 seconds to absorb repeat clicks, then restores it unless the user
    /// was signed out meanwhile.
    /// </summary>
    private async void Started(){
        Text("LaunchHint").Text="Запрос на запуск отправлен";
        Btn("Launch").IsEnabled=false;
        if(minimize){ window.WindowState=WindowState.Minimized; }
        await Task.Delay(3200);
        if(grant==null) return;
        Btn("Launch").IsEnabled=true;
        Text("LaunchHint").Text="Minecraft Launcher";
    }
    /// <summary>
    /// Does nothing while locked, so navigation, Escape and keys cannot open views without a
    /// session. The chosen nav button gets an alpha-36 white tint and the others alpha 1.
    /// </summary>
    private void Page(string name){
        if(grant==null) return;
        page=name;
        foreach(string n in new[]{"Play","News","Settings","Account"}){
            Btn(n).Background=new SolidColorBrush(Color.FromArgb(name==n?(byte)36:(byte)1,255,255,255));
        }
        bool play=name=="Play";
        Get<Grid>("Home").Visibility=play?Visibility.Visible:Visibility.Collapsed;
        Get<Grid>("Details").Visibility=play?Visibility.Collapsed:Visibility.Visible;
        Get<StackPanel>("Options").Visibility=name=="Settings"?Visibility.Visible:Visibility.Collapsed;
        Text("Message").Text="";

        if(name=="News"){
            Details("G O D L I K E     /     "+info.version,info.title,info.body,"Открыть сайт  ↗","Обновить");
            Text("Message").Text=Text("Status").Text;
        } else if(name=="Settings"){
            Details("П А Р А М Е Т Р Ы","Настройки","Новости загружаются с сайта. Вход в аккаунт происходит в браузере.","Сохранить","По умолчанию");
            Get<TextBox>("Server").Text=site;
            Get<CheckBox>("Effects").IsChecked=motion;
            Get<CheckBox>("MinimizeAfter").IsChecked=minimize;
            Text("Message").Text=Text("Status").Text;
        } else if(name=="Account"){
            Details("П Р О Ф И Л Ь","Личный кабинет",
                "Вы вошли как "+accountName+". Управлять профилем и подпиской можно на сайте Godlike.",
                "Открыть профиль  ↗","Выйти из лаунчера");
            Text("Message").Text=Base(site).Authority;
        } else if(name=="Install"){
            Details("M I N E C R A F T","Лаунчер не найден",
                "Установите официальный Minecraft Launcher из Microsoft Store или с сайта Minecraft, затем повторите запуск.",
                "Сайт Minecraft  ↗","Повторить");
        }

        // Fades the shown grid in from 0.18 opacity and slides it up 12 px; FillBehavior.Stop
        // hands opacity back to its base value once the fade ends.
        if(motion){
            Grid g=Get<Grid>(play?"Home":"Details");
            g.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(0.18,1,TimeSpan.FromMilliseconds(300)){FillBehavior=FillBehavior.Stop});
            var move=new TranslateTransform();
            g.RenderTransform=move;
            move.BeginAnimation(TranslateTransform.YProperty,new DoubleAnimation(12,0,TimeSpan.FromMilliseconds(350)){EasingFunction=new QuadraticEase{EasingMode=EasingMode.EaseOut}});
        }
    }
    private void Details(string tag,string heading,string copy,string first,string second){
        Text("Kicker").Text=tag;
        Text("Heading").Text=heading;
        Text("Copy").Text=copy;
        Btn("MainAction").Content=first;
        Btn("ExtraAction").Content=second;
    }
    /// <summary>
    /// Builds 83 stars with a fixed seed, so the sky is the same on every run. A 35 ms timer eases
    /// the scenery toward a parallax offset taken from the mouse and makes the stars fall.
    /// </summary>
    private void Animate(){
        Canvas layer=Get<Canvas>("Snow");
        Random random=new Random(46);
        Ellipse[] stars=new Ellipse[83];
        for(int i=0;i<stars.Length;i++){
            double size=0.7+random.NextDouble()*1.8;
            var star=new Ellipse{Width=size,Height=size,Opacity=0.18+random.NextDouble()*0.65,Fill=Brushes.White};
            Canvas.SetLeft(star,random.NextDouble()*1024);
            Canvas.SetTop(star,random.NextDouble()*498);
            stars[i]=star;
            layer.Children.Add(star);
        }

        var drift=(TranslateTransform)Get<Image>("Scenery").RenderTransform;
        double targetX=0,targetY=0;
        window.MouseMove+=delegate(object s,MouseEventArgs e){
            if(!motion) return;
            Point p=e.GetPosition(layer);
            // The offset is measured from the canvas centre (512,245); a mouse at x=12 gives
            // targetX=(512-12)*0.018=9 px.
            targetX=(512-p.X)*0.018;
            targetY=(245-p.Y)*0.014;
        };
        timer.Interval=TimeSpan.FromMilliseconds(35);
        timer.Tick+=delegate{
            // Animation runs only on the Play view or the locked screen, and not while minimized.
            if(window.WindowState==WindowState.Minimized || (page!="Play" && page!="Locked")) return;
            // Moves 6.5% of the remaining distance per tick, so the drift eases out instead of
            // jumping.
            drift.X+=(targetX-drift.X)*0.065;
            drift.Y+=(targetY-drift.Y)*0.065;
            foreach(Ellipse star in stars){
                // Larger stars fall faster (a 2 px star moves 0.19 px per tick); adding 505 before
                // the modulo keeps the position positive as it wraps from bottom to top.
                Canvas.SetTop(star,(Canvas.GetTop(star)+0.095*star.Width+505)%505);
            }
        };
        if(motion) timer.Start();
    }
    private void Init(){
        using(Stream layout=Embedded("Window.xaml")){ window=(Window)XamlReader.Load(layout); }

        // Scales the 1024×640 design down to fit the work area minus 20 px and never up. A
        // 1024×600 work area gives min(1, 0.98, 0.906)=0.906, a 928×580 window.
        double scale=Math.Min(1,Math.Min((SystemParameters.WorkArea.Width-20)/1024,(SystemParameters.WorkArea.Height-20)/640));
        window.Width=1024*scale;
        window.Height=640*scale;

        using(var reader=new StreamReader(Embedded("wordmark.txt"))){
            Get<System.Windows.Shapes.Path>("Wordmark").Data=Geometry.Parse(reader.ReadToEnd().Trim());
        }

        using(Stream pictureStream=Embedded("valley.jpg")){
            var frame=BitmapFrame.Create(pictureStream,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad);
            Get<Image>("Scenery").Source=new FormatConvertedBitmap(frame,PixelFormats.Gray8,null,0);
        }

        Get<Grid>("Top").MouseLeftButtonDown+=delegate(object o,MouseButtonEventArgs e){
            if(e.ButtonState==MouseButtonState.Pressed){ window.DragMove(); }
        };
        window.KeyDown+=delegate(object o,KeyEventArgs e){
            if(e.Key==Key.Escape){
                if(grant!=null) Page("Play");
                else Lock("Вход отменён. Можно запросить новый код.");
            }
        };
        Action("Brand",delegate{ Page("Play"); });
        Action("Read",delegate{ Page("News"); });
        foreach(string key in new[]{"Play","News","Settings","Account"}){ Action(key,delegate{ Page(key); }); }
        Action("Launch",Launch);
        Action("Mini",delegate{ window.WindowState=WindowState.Minimized; });
        Action("CloseApp",window.Close);
        Action("MainAction",delegate{
            switch(page){
                case "Settings": Save(); break;
                case "Account": Open("account/"); break;
                case "News": Open("launcher/"); break;
                case "Install": Browse(Minecraft); break;
            }
        });
        Action("ExtraAction",delegate{
            switch(page){
                case "Settings":
                    Get<TextBox>("Server").Text=DefaultSite;
                    Get<CheckBox>("Effects").IsChecked=true;
                    Get<CheckBox>("MinimizeAfter").IsChecked=false;
                    break;
                case "Account": Lock("Вы вышли из лаунчера. Сеанс в браузере сохранён."); break;
                case "News": Refresh(); break;
                case "Install": Launch(); break;
            }
        });
        // Reuses the parsed wordmark geometry for the login screen logo.
        Get<System.Windows.Shapes.Path>("LoginLogo").Data=Get<System.Windows.Shapes.Path>("Wordmark").Data;
        Action("Connect",Connect);
        Action("CancelLogin",delegate{ Lock("Вход отменён. Можно запросить новый код."); });
        // Bumping generation stops any polling loop before the session token and pending device
        // are sent for logout or cancel.
        window.Closing+=delegate{ generation++; Forget(grant,deviceId); };

        info=Offline();
        Animate();
        // Starts locked; the UI opens only after a sign-in completes.
        Lock("Войдите на сайте Godlike и подтвердите подключение.");
    }

    /// <summary>
    /// Used only for --render: stops motion, lays out the root at a fixed 1024×640 and writes it to
    /// a PNG.
    /// </summary>
    private void Render(string path,string view){
        motion=false;
        timer.Stop();
        Page(view);
        Text("Status").Text="Автономный режим   ·   сайт не подключён";
        Grid root=Get<Grid>("Root");
        root.Measure(new Size(1024,640));
        root.Arrange(new Rect(0,0,1024,640));
        root.UpdateLayout();
        var bitmap=new RenderTargetBitmap(1024,640,96,96,PixelFormats.Pbgra32);
        bitmap.Render(root);
        var encoder=new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using(var stream=File.Create(path)){ encoder.Save(stream); }
    }
    [STAThread]
    public static int Main(string[] args){
        // --check makes no window: it reads the loopback feed and checks that Base rejects a
        // plain-http host and a file URI, returning 0 or 2. --render draws the window to
        // args[1]\Login.png and returns 3 if the locked state is not shown. Any exception returns
        // 1.
        bool diagnostic=args.Length>0 && (args[0]=="--render" || args[0]=="--check");
        try {
            if(args.Length>0 && args[0]=="--check"){
                Announcement info=ReadFeed(Local).GetAwaiter().GetResult();
                return info.product=="Godlike" && Base("http://example.org/")==null && Base("file:///abc")==null ? 0 : 2;
            }
            // Makes HTTPS requests in this process negotiate TLS 1.2.
            ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
            Application app=new Application();
            Godlike controller=new Godlike();
            // Diagnostic runs skip the user's settings, so their output does not depend on the
            // machine.
            if(!diagnostic){ controller.LoadSettings(); }
            controller.Init();
            if(diagnostic){
                controller.Render(Path.Combine(args[1],"Login.png"),"Play");
                return controller.Get<Grid>("Home").Visibility!=Visibility.Hidden
                    || controller.Btn("Launch").IsEnabled || !controller.Btn("Connect").IsEnabled ? 3 : 0;
            }
            return app.Run(controller.window);
        } catch(Exception ex) {
            if(diagnostic) Console.Error.WriteLine(ex);
            else MessageBox.Show("Ошибка запуска Godlike. "+ex.Message,"Godlike");
            return 1;
        }
    }

    /// <summary>
    /// Device ids and tokens must be exactly 64 lowercase hex characters.
    /// </summary>
    private static bool KeyOK(string s){ return s!=null && Regex.IsMatch(s,"\\A[a-f0-9]{64}\\z"); }

    /// <summary>
    /// Posts JSON to one launcher API action, adding the bearer token when given. 410 maps to state
    /// "expired" and 401 to "login". Any other non-success status, a non-JSON content type or a
    /// missing state throws, so callers treat it as a site failure.
    /// </summary>
    private static async Task<SignInResult> Call(string action,object body,string token=null){
        var serializer=new JavaScriptSerializer{MaxJsonLength=8192};
        using(var request=new HttpRequestMessage(HttpMethod.Post,
            site+"api/launcher/"+action))
        {
            request.Content=new StringContent(serializer.Serialize(body),Encoding.UTF8,"application/json");
            if(token!=null) request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
            using(HttpResponseMessage response=await authClient.SendAsync(request)){
                if(response.StatusCode==HttpStatusCode.Gone) return new SignInResult{state="expired"};
                if(response.StatusCode==HttpStatusCode.Unauthorized) return new SignInResult{state="login"};
                response.EnsureSuccessStatusCode();
                if(response.Content.Headers.ContentType==null ||
                    response.Content.Headers.ContentType.MediaType!="application/json")
                    throw new Exception();
                string json=await response.Content.ReadAsStringAsync();
                var result=serializer.Deserialize<SignInResult>(json);
                if(result==null || result.state==null) throw new Exception();
                return result;
            }
        }
    }

    /// <summary>
    /// Hiding with Hidden keeps the layout. Unlocking restores nav, brand and account, but leaves
    /// Home and Details to Page, which picks which one shows.
    /// </summary>
    private void Gate(bool locked){
        Get<Grid>("AuthGate").Visibility=locked?Visibility.Visible:Visibility.Collapsed;
        foreach(string key in new[]{"Home","Details","Nav","Brand","Account"}){
            FrameworkElement element=Get<FrameworkElement>(key);
            element.IsEnabled=!locked;
            if(locked) element.Visibility=Visibility.Hidden;
            else if(key!="Home" && key!="Details") element.Visibility=Visibility.Visible;
        }
        Btn("Launch").IsEnabled=!locked;
    }
    /// <summary>
    /// Clears the token, account, device and browser route before notifying the server. Because the
    /// ids are copied first, Forget gets the old values even though the fields are already null.
    /// </summary>
    private void Lock(string message){
        generation++;
        revision++;
        string previous=grant;
        string pending=deviceId;
        grant=null;
        accountName=null;
        deviceId=null;
        browserRoute=null;
        page="Locked";
        Gate(true);
        Text("LaunchHint").Text="Minecraft Launcher";
        Text("Copy").Text="";
        Text("Host").Text=Base(site).Authority;
        Text("LoginInfo").Text=message;
        Text("Compare").Visibility=Visibility.Hidden;
        Btn("CancelLogin").Visibility=Visibility.Hidden;
        Btn("Connect").Content="Войти через сайт   ↗";
        Btn("Connect").IsEnabled=true;
        if(previous!=null || pending!=null) Forget(previous,pending);
    }
    /// <summary>
    /// Runs without being awaited: it logs out the previous token and then cancels the pending
    /// device, and ignores any failure.
    /// </summary>
    private async void Forget(string previous,string pending){
        try {
            if(previous!=null) await Call("logout",new{},previous);
            if(pending!=null) await Call("cancel",new{device=pending});
        } catch {}
    }
    /// <summary>
    /// While a code is pending, a second click only reopens the browser page. Otherwise it requests
    /// a code, shows it split 4–4, opens the site and polls "exchange" every 3 seconds for up to 5
    /// minutes. Each await is followed by a generation check, so a cancel, sign-out or close drops
    /// the result.
    /// </summary>
    private async void Connect(){
        if(grant!=null) return;
        if(browserRoute!=null){ Open(browserRoute); return; }
        int turn=++generation;
        Btn("Connect").IsEnabled=false;
        Text("LoginInfo").Text="Связываемся с сайтом…";
        Btn("CancelLogin").Visibility=Visibility.Visible;
        try {
            SignInResult next=await Call("start",new{});
            // The attempt was cancelled while the start call was pending, so the device the server
            // just issued is cancelled.
            if(turn!=generation){ if(KeyOK(next.device)) Forget(null,next.device); return; }
            // The code must be 8 characters from A–H, J–N, P–Z and 2–9, so I, O, 0 and 1 never
            // appear.
            if(next.state!="pending" || !KeyOK(next.device) || !Regex.IsMatch(next.code??"","\\A[A-HJ-NP-Z2-9]{8}\\z"))
                throw new Exception();
            deviceId=next.device;
            browserRoute="launcher/connect/?code="+next.code;
            Text("Compare").Text=next.code.Substring(0,4)+"–"+next.code.Substring(4);
            Text("Compare").Visibility=Visibility.Visible;
            Btn("Connect").Content="Открыть сайт ещё раз   ↗";
            Btn("Connect").IsEnabled=true;
            DateTime deadline=DateTime.UtcNow.AddMinutes(5);
            Text("LoginInfo").Text="Сверьте код и подтвердите вход на сайте.";
            Open(browserRoute);

            while(turn==generation && DateTime.UtcNow<deadline){
                await Task.Delay(3000);
                if(turn!=generation) return;
                SignInResult done=await Call("exchange",new{device=deviceId});
                // A token that arrives after cancellation is logged out at once, so no orphaned
                // session stays active on the server.
                if(turn!=generation){ if(KeyOK(done.token)) Forget(done.token,null); return; }
                if(done.state=="pending"){ Text("LoginInfo").Text="Сверьте код и подтвердите вход на сайте.  "+(deadline-DateTime.UtcNow).ToString("mm\\:ss"); continue; }
                if(done.state=="denied"){ Lock("Вход отклонён на сайте."); return; }
                // The token is accepted only after "status" confirms it as active with a non-empty
                // email, which becomes the account compared in later checks.
                if(done.state=="active" && KeyOK(done.token)){
                    SignInResult result=await Call("status",new{},done.token);
                    if(turn!=generation){ Forget(done.token,null); return; }
                    if(result.state!="active" || string.IsNullOrWhiteSpace(result.email)) throw new Exception();
                    grant=done.token;
                    accountName=result.email;
                    deviceId=null;
                    browserRoute=null;
                    Gate(false);
                    Page("Play");
                    Refresh();
                    MonitorLogin(turn);
                    return;
                }
                // Any other state, such as "expired", ends polling and locks with the expired-code
                // message.
                break;
            }
            if(turn==generation) Lock("Код истёк. Запросите новый вход.");
        } catch {
            if(turn==generation) Lock("Сайт не ответил. Проверьте подключение и повторите вход.");
        }
    }

    /// <summary>
    /// Returns true only if the server still reports the session as active for the same email. Any
    /// other answer, or an error, locks the launcher, unless a newer generation has already taken
    /// over.
    /// </summary>
    private async Task<bool> ValidateLogin(){
        if(grant==null) return false;
        int turn=generation;
        try {
            SignInResult result=await Call("status",new{},grant);
            if(turn!=generation) return false;
            if(result.state=="active" && result.email==accountName) return true;
            Lock("Сеанс завершён. Войдите на сайте ещё раз.");
        } catch {
            if(turn==generation) Lock("Связь с сайтом потеряна. Войдите заново.");
        }
        return false;
    }
    /// <summary>
    /// Rechecks the session every 30 seconds for as long as this sign-in generation lasts; the
    /// first failed check ends the loop.
    /// </summary>
    private async void MonitorLogin(int turn){
        while(turn==generation && grant!=null){
            await Task.Delay(TimeSpan.FromSeconds(30));
            if(turn!=generation) return;
            if(!await ValidateLogin()) return;
        }
    }
    private async void Launch(){
        if(grant==null || checking) return;
        checking=true;
        Btn("Launch").IsEnabled=false;
        try {
            // LaunchOfficial either calls Started, which keeps the Play view, or switches to
            // Install.
            if(await ValidateLogin() && grant!=null) LaunchOfficial();
        } finally {
            checking=false;
            // On Play, Started re-enables the button after its delay; on other views, such as
            // Install, it is re-enabled here.
            if(grant!=null && page!="Play") Btn("Launch").IsEnabled=true;
        }
    }
}
