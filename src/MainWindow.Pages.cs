using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MultiCursor.Windows.Engine;
using Media = System.Windows.Media;
namespace MultiCursor.Windows;
public sealed partial class MainWindow:Window{
 /// <summary>
 /// S always reads through to the store's current state. wallpaper caches the desktop brush after
 /// its first lookup. saveOwner is the window a failed save is reported over.
 /// </summary>
 readonly AppStore store;readonly CursorEngine engine;readonly AutoDesk desk;State S=>store.State;CursorProfile? selected;Media.Brush? wallpaper;Window? saveOwner;
 /// <summary>
 /// monitorTimer starts idle: MonitorPage replaces it with a running timer and Render stops it.
 /// saveTimer's 400 ms is the quiet period Save waits for before writing.
 /// </summary>
 DispatcherTimer monitorTimer=new(){Interval=TimeSpan.FromSeconds(1)};Action? updateMonitorView;readonly DispatcherTimer saveTimer=new(){Interval=TimeSpan.FromMilliseconds(400)};
 /// <summary>The profile the cursors page selects; always one of S.Cursors while there is any.</summary>
 CursorProfile Selected{get=>selected!=null&&S.Cursors.Contains(selected)?selected:(selected=S.Cursors.FirstOrDefault())!;set=>selected=value;}
 sealed record UiNames(string AppName);
 /// <summary>
 /// The expression body builds a new Lazy on every read, so the app name is worked out again each
 /// time and follows the current language.
 /// </summary>
 Lazy<UiNames> Strings=>new(()=>new(T("멀티 커서","Multi Cursor")));
 public MainWindow(AppStore store,CursorEngine engine,AutoDesk desk){
  // The background is a resource reference rather than a fixed brush, so it follows later changes
  // to CanvasBrush.
  this.store=store;this.engine=engine;this.desk=desk;Width=980;Height=700;MinWidth=760;FontFamily=new Media.FontFamily("Segoe UI, Malgun Gothic");SetResourceReference(BackgroundProperty,"CanvasBrush");
  // Closing flushes so a change made within the last 400 ms is still written. Any engine change
  // rebuilds the whole page.
  saveTimer.Tick+=(_,_)=>Flush();engine.Changed+=Render;Closing+=(_,_)=>Flush();
  // Once, when the window first shows: the install preview on first start, then the store is asked for an update.
  EventHandler? shown=null;ContentRendered+=shown=async(_,_)=>{ContentRendered-=shown;if(!S.OnboardingCompleted)ShowInstall();await CheckUpdate();};Render();
 }
 /// <summary>
 /// Any language other than "en" falls back to Korean.
 /// </summary>
 string T(string ko,string en)=>S.Language=="en"?en:ko;
 // Settings changes are gathered for a moment, so a slider drag writes once. Flush writes them and hands the
 // saved cursors and roles on to the engine's overlays and the desk.
 void Save(Window? owner=null){saveOwner=owner;saveTimer.Stop();saveTimer.Start();}
 /// <summary>
 /// Returns at once when no save is pending, so a Closing after a finished write does not write
 /// again. Stopping the timer first keeps one change from being written twice. A failure is shown
 /// over the window that asked for the save if it is still visible, otherwise over this one.
 /// </summary>
 Task Flush(){if(!saveTimer.IsEnabled)return Task.CompletedTask;saveTimer.Stop();if(store.Save()is{} error)MessageBox.Show(saveOwner is{IsVisible:true}o?o:this,T("설정을 저장하지 못했습니다.","Could not save settings.")+"\n\n"+error,Strings.Value.AppName);engine.Refresh();desk.Sync();return Task.CompletedTask;}
 /// <summary>
 /// A failed check is only logged, so startup carries on without a message. The restart happens
 /// only after Yes, and the app shuts down as soon as the updater has been handed the folder and
 /// this process id.
 /// </summary>
 async Task CheckUpdate(){try{if(await new StoreApi(store).CheckUpdate()is{} staged&&SetupMessage(this,T("업데이트","Update"),T("새 버전을 받아 두었습니다. 지금 다시 시작할까요?","A new version is ready. Restart now?"),true)){Updater.Run(Updater.WriteApply(staged,AppContext.BaseDirectory.TrimEnd('\\'),Environment.ProcessId,true));Application.Current.Shutdown();}}catch(Exception ex){App.Log("업데이트 실패: "+ex.Message);}}
 /// <summary>
 /// Checks stop at the first match, so the pass lookup runs only when nothing cheaper matched. A
 /// license that fails verification counts as absent. For example, a skin in category "neon" is
 /// covered by a license for "all", for "skin:" plus its id, or for "collection:neon".
 /// </summary>
 bool Available(Skin s)=>s.Price==0||S.UnlockedSkins.Contains(s.Id)||S.DemoUnlocked.Contains(s.Id)||S.Licenses.Select(License.Verify).Any(b=>b!=null&&(b.Item=="all"||b.Item=="skin:"+s.Id||b.Item=="collection:"+s.Category))||new StoreApi(store).LatestPass()is(_,var until)&&until>DateTime.UtcNow;
 string SkinName(Skin s)=>T(s.NameKo,s.NameEn);
 string SkinDescription(Skin s)=>T(s.DescriptionKo,s.DescriptionEn);
 string CategoryName(string c)=>c switch{"basic"=>T("기본","Basic"),"glass"=>T("유리","Glass"),"neon"=>T("네온","Neon"),_=>c};
 string FormName(string f)=>f switch{"arrow"=>T("화살표","Arrow"),"dot"=>T("점","Dot"),_=>f};
 /// <summary>
 /// Any rank other than lead or watch is shown as Assist.
 /// </summary>
 string RankName(string r)=>r switch{"lead"=>T("주","Lead"),"watch"=>T("관찰","Watch"),_=>T("보조","Assist")};
 /// <summary>
 /// A null name shows the numbered default, for example "Cursor 2".
 /// </summary>
 string CursorName(CursorProfile p)=>p.Name??T($"커서 {p.Number}",$"Cursor {p.Number}");
 /// <summary>
 /// An unknown id falls back to the first skin, so at least one skin must be loaded.
 /// </summary>
 Skin FindSkin(string id)=>store.Skins.FirstOrDefault(x=>x.Id==id)??store.Skins[0];
 Media.Brush Brush(string key)=>(Media.Brush)FindResource(key);
 /// <summary>
 /// The brush is cached after the first call, including the solid fallback, so the registry is read
 /// at most once. A missing value or a missing file leaves the fallback in place, and an image
 /// format WPF cannot decode is caught the same way.
 /// </summary>
 Media.Brush Wallpaper(){if(wallpaper!=null)return wallpaper;var path=Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Control Panel\Desktop","WallPaper",null)as string;try{if(File.Exists(path))wallpaper=new ImageBrush(new System.Windows.Media.Imaging.BitmapImage(new Uri(path))){Stretch=Stretch.UniformToFill};}catch(NotSupportedException){}return wallpaper??=new SolidColorBrush(Color.FromRgb(0x3A,0x5B,0x8C));}
 /// <summary>
 /// Returns null for a missing file, so the Image stays empty instead of failing to load.
 /// </summary>
 ImageSource? AssetImage(string path){var full=Path.Combine(AppContext.BaseDirectory,"Assets",path);return File.Exists(full)?new System.Windows.Media.Imaging.BitmapImage(new Uri(full)):null;}
 Image SkinImage(string id,double size,string state="default")=>new(){Source=AssetImage(Path.Combine("Skins",id,state+".png")),Width=size,Height=size};
 /// <summary>
 /// Example: at 150% scaling (DpiScaleX 1.5), a size of 32 becomes 21.33 layout units, which draws
 /// as 32 screen pixels.
 /// </summary>
 Image PixelSkinImage(string id,int size,string state){var image=new Image();SetPixelImageSource(image,id,state,size);return image;}
 /// <summary>Shows size screen pixels whatever the display scaling, by taking the scale out of the layout size.</summary>
 void SetPixelImageSource(Image image,string id,string state,int size){image.Source=AssetImage(Path.Combine("Skins",id,state+".png"));image.Width=image.Height=size/VisualTreeHelper.GetDpi(this).DpiScaleX;}
 /// <summary>
 /// The foreground is a resource reference, so muted and normal text follow changes to the theme
 /// brushes.
 /// </summary>
 TextBlock Text(string text,double size,bool muted=false,FontWeight? weight=null){var t=new TextBlock{Text=text,FontSize=size,TextWrapping=TextWrapping.Wrap,FontWeight=weight??FontWeights.Normal};t.SetResourceReference(TextBlock.ForegroundProperty,muted?"MutedBrush":"TextBrush");return t;}
 Button Button(string label,Action click,bool primary=false){var b=new Button{Content=label,Padding=new(14,6,14,6),Margin=new(0,0,8,0),BorderBrush=Brush("StrokeBrush")};b.SetResourceReference(BackgroundProperty,primary?"AccentBrush":"CardBrush");if(primary){b.Foreground=Media.Brushes.White;b.FontWeight=FontWeights.SemiBold;}b.Click+=(_,_)=>click();return b;}
 StackPanel Buttons(params Button[] items){var p=new StackPanel{Orientation=Orientation.Horizontal};foreach(var b in items)p.Children.Add(b);return p;}
 StackPanel Column(params UIElement[] items){var p=new StackPanel();foreach(var e in items)p.Children.Add(e);return p;}
 Border Card(UIElement child,double padding)=>new(){Child=child,Padding=new(padding),CornerRadius=new(8),Background=Brush("CardBrush"),BorderBrush=Brush("StrokeBrush"),BorderThickness=new(1),Margin=new(0,0,0,10)};
 /// <summary>A title and an optional muted line on the left, a control on the right; with click the whole row opens something.</summary>
 FrameworkElement Row(string title,string? subtitle,UIElement? right,Action? click=null){var g=new Grid{ColumnDefinitions={new ColumnDefinition(),new ColumnDefinition{Width=GridLength.Auto}},Margin=new(0,3,0,3)};var left=Column(Text(title,14));if(subtitle!=null)left.Children.Add(Text(subtitle,12,true));left.VerticalAlignment=VerticalAlignment.Center;g.Children.Add(left);if(right is FrameworkElement f){f.VerticalAlignment=VerticalAlignment.Center;f.Margin=new(12,0,0,0);Grid.SetColumn(f,1);g.Children.Add(f);}if(click!=null){g.Background=Media.Brushes.Transparent;g.Cursor=System.Windows.Input.Cursors.Hand;g.MouseLeftButtonUp+=(_,_)=>click();}return g;}
 /// <summary>
 /// The items are copied to a list. SelectedIndex is set before the handler is attached, so the
 /// initial selection does not call changed.
 /// </summary>
 ComboBox Choice(IEnumerable<string> items,int index,Action<int> changed,double width){var c=new ComboBox{ItemsSource=items.ToList(),SelectedIndex=index,Width=width};c.SelectionChanged+=(_,_)=>changed(c.SelectedIndex);return c;}
 /// <summary>
 /// Snapping to whole ticks means changed only receives whole numbers. The handler is attached
 /// after Value is set, so building the slider does not report a change.
 /// </summary>
 StackPanel Slider(double value,double min,double max,Action<double> changed,string unit){var label=Text($"{value:0} {unit}",12,true);label.Margin=new(8,0,0,0);label.VerticalAlignment=VerticalAlignment.Center;var s=new System.Windows.Controls.Slider{Minimum=min,Maximum=max,Value=value,Width=170,IsSnapToTickEnabled=true,TickFrequency=1,VerticalAlignment=VerticalAlignment.Center};s.ValueChanged+=(_,e)=>{label.Text=$"{e.NewValue:0} {unit}";changed(e.NewValue);};return new StackPanel{Orientation=Orientation.Horizontal,Children={s,label}};}
 /// <summary>
 /// Before the main window is loaded the dialog gets no owner and centres on the screen, because
 /// WPF refuses an owner window that has not been shown.
 /// </summary>
 Window Dialog(string title,double width){var d=new Window{Title=title,Width=width,SizeToContent=SizeToContent.Height,ResizeMode=ResizeMode.NoResize,FontFamily=FontFamily,WindowStartupLocation=IsLoaded?WindowStartupLocation.CenterOwner:WindowStartupLocation.CenterScreen};d.SetResourceReference(BackgroundProperty,"CanvasBrush");if(IsLoaded)d.Owner=this;return d;}
 StackPanel DialogBody(Window dialog){var b=new StackPanel{Margin=new(22)};dialog.Content=b;return b;}
 /// <summary>
 /// IsChecked is set before the handlers are attached, so changed runs only for changes the user
 /// makes.
 /// </summary>
 CheckBox SetupCheck(string label,bool value,Action<bool> changed){var c=new CheckBox{Content=Text(label,13),IsChecked=value,Margin=new(0,6,0,6)};c.Checked+=(_,_)=>changed(true);c.Unchecked+=(_,_)=>changed(false);return c;}
 /// <summary>
 /// Returns true for Yes, and for OK when confirm is false. No returns false.
 /// </summary>
 bool SetupMessage(Window owner,string title,string text,bool confirm)=>MessageBox.Show(owner,text,title,confirm?MessageBoxButton.YesNo:MessageBoxButton.OK)is MessageBoxResult.Yes or MessageBoxResult.OK;
 /// <summary>The install and onboarding frame: step label and language switch, title, subtitle, the body it returns, buttons.</summary>
 StackPanel SetupFrame(Window dialog,string title,string subtitle,string step,Action rebuild,StackPanel buttons,bool installer){
  dialog.Title=installer?T("멀티 커서 설치","Multi Cursor Setup"):T("멀티 커서 시작하기","Get started with Multi Cursor");
  // The language button only flips S.Language and calls rebuild. All text is read through T when
  // the page is built, so only a full rebuild shows the new language. It is docked right and added
  // first so the step label fills the remaining space.
  var head=new DockPanel{Margin=new(0,0,0,14)};var language=Button(S.Language=="en"?"한국어":"English",()=>{S.Language=S.Language=="en"?"ko":"en";rebuild();});language.Margin=new(0);DockPanel.SetDock(language,Dock.Right);head.Children.Add(language);head.Children.Add(Text(step,12,true));
  var heading=Text(title,24,false,FontWeights.SemiBold);var sub=Text(subtitle,13,true);sub.Margin=new(0,6,0,20);var body=new StackPanel{MinHeight=260};buttons.HorizontalAlignment=HorizontalAlignment.Right;buttons.Margin=new(0,20,0,0);
  // Replacing dialog.Content drops every control from the previous build.
  var root=Column(head,heading,sub,body,buttons);root.Margin=new(28,22,28,22);dialog.Content=root;return body;
 }
 /// <summary>
 /// At 80 ms a tick, 50 ticks of 2 take about 4 seconds. With ReduceMotion, 13 ticks of 8 take
 /// about 1 second. Onboarding follows only if the final Open app button was used.
 /// </summary>
 void ShowInstall(){var s=new InstallSteps{window=this,dialog=Dialog(T("멀티 커서 설치","Multi Cursor Setup"),600),timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(80)},target=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","MultiCursor"),desktopShortcut=true};s.timer.Tick+=s.Tick;s.dialog.Closing+=s.ConfirmClose;s.ShowStep();s.dialog.ShowDialog();if(s.openOnboarding)ShowOnboarding(s.launchAtLogin);}
 /// <summary>
 /// Does nothing when there are no cursors. The draft is copied from Selected, so edits stay off
 /// the profile until Finish. After a commit, Save goes through Flush, which also hands the changed
 /// profile to the engine and the desk.
 /// </summary>
 void ShowOnboarding(bool launchAtLogin){if(S.Cursors.Count==0)return;var o=new OnboardingSteps{window=this,original=Selected,draftName=Selected.Name!,draftSkin=Selected.SkinId,draftSize=Selected.Size,launchAtLogin=launchAtLogin,dialog=Dialog(T("멀티 커서 시작하기","Get started with Multi Cursor"),600)};o.dialog.KeyDown+=o.DetectShortcut;o.ShowStep();o.dialog.ShowDialog();if(o.committed){Save();Render();}}
 void EditRole(AutoRole role){
  var e=new RoleEditor{window=this,role=role,rank=role.Rank,ranks=["lead","assist","watch"],click=role.CanClick,type=role.CanType,scroll=role.CanScroll,monitors=Native.Monitors(),dialog=Dialog(T("자동화 커서","Automation cursor"),460),name=new TextBox{Text=role.Name,Padding=new(6,4,6,4),Margin=new(0,4,0,10)},apps=new TextBox{Text=string.Join(", ",role.Apps),Padding=new(6,4,6,4),Margin=new(0,4,0,10)},help=Text("",12,true)};
  // FindIndex gives -1 when no display matches, so +1 maps that to 0, the "Any display" entry. A
  // role on the second display maps to 1 + 1 = 2.
  e.monitor=e.monitors.FindIndex(e.IsRoleDisplay)+1;var b=DialogBody(e.dialog);b.Children.Add(Text(T("이름","Name"),12));b.Children.Add(e.name);
  // An unknown rank is shown as the first entry, lead. The help text is filled in only after the
  // help block has been added.
  b.Children.Add(Row(T("역할","Rank"),null,Choice(e.ranks.Select(RankName),Math.Max(0,Array.IndexOf(e.ranks,e.rank)),e.PickRank,150)));b.Children.Add(e.help);e.ShowRankHelp();
  b.Children.Add(SetupCheck(T("클릭","Click"),e.click,e.SetClick));b.Children.Add(SetupCheck(T("입력","Type"),e.type,e.SetType));b.Children.Add(SetupCheck(T("스크롤","Scroll"),e.scroll,e.SetScroll));
  // Prepending "Any display" at index 0 is what the +1 offset on e.monitor depends on.
  b.Children.Add(Row(T("모니터","Display"),null,Choice(e.monitors.Select(e.DisplayName).Prepend(T("모든 모니터","Any display")),e.monitor,e.PickMonitor,150)));
  b.Children.Add(Text(T("쓸 수 있는 앱 (쉼표로 나눔, 비우면 모두)","Apps it may use (comma-separated, empty for any)"),12));b.Children.Add(e.apps);
  var actions=Buttons(Button(T("삭제","Delete"),e.Delete),Button(T("취소","Cancel"),e.Cancel),Button(T("적용","Apply"),e.Apply,true));actions.HorizontalAlignment=HorizontalAlignment.Right;b.Children.Add(actions);e.dialog.ShowDialog();
 }
 void Render(){
  // Stops the Monitor page's timer and drops its refresh hook, so a page that is about to be
  // discarded stops updating. MonitorPage sets both up again.
  Title=Strings.Value.AppName;monitorTimer.Stop();updateMonitorView=null;var nav=new StackPanel{Margin=new(14,18,8,14),Width=150};nav.Children.Add(new Image{Source=AssetImage("logo.png"),Width=40,Height=40,HorizontalAlignment=HorizontalAlignment.Left,Margin=new(4,0,0,16)});
  // The "chat" page gets no navigation button. The current page is drawn with the primary style.
  foreach(var page in Pages.Where(p=>p!="chat")){var b=Button(PageName(page),()=>{S.Page=page;Save();Render();},page==S.Page);b.HorizontalContentAlignment=HorizontalAlignment.Left;b.Margin=new(0,0,0,6);nav.Children.Add(b);}
  // An unknown page falls back to the Cursors page.
  var body=S.Page switch{"monitor"=>MonitorPage(),"skins"=>SkinsPage(),"agent"=>AgentPage(),"settings"=>SettingsPage(),_=>CursorsPage()};body.Margin=new(18,22,24,22);
  var root=new DockPanel();DockPanel.SetDock(nav,Dock.Left);root.Children.Add(nav);root.Children.Add(new ScrollViewer{Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});Content=root;
 }
 string PageName(string p)=>p switch{"monitor"=>T("관제","Monitor"),"skins"=>T("디자인","Designs"),"agent"=>T("에이전트","Agent"),"settings"=>T("설정","Settings"),_=>T("커서","Cursors")};
 StackPanel PageHead(string title,string subtitle){var sub=Text(subtitle,13,true);sub.Margin=new(0,4,0,16);return Column(Text(title,24,false,FontWeights.SemiBold),sub);}
 StackPanel CursorsPage(){
  var p=PageHead(T("커서","Cursors"),T("커서마다 디자인과 크기를 고릅니다.","Choose each cursor's design and size."));
  // Clicking a card changes only the in-memory selection and rebuilds the page. Nothing is saved.
  foreach(var c in S.Cursors){var card=Card(Row(CursorName(c),SkinName(FindSkin(c.SkinId))+$" · {c.Size:0} px",SkinImage(c.SkinId,32),()=>{Selected=c;Render();}),12);if(c==Selected)card.BorderBrush=Brush("AccentBrush");p.Children.Add(card);}
  // sel is captured, so the slider keeps writing to this profile even if the selection changes
  // later. The size range is 24 to 96 px.
  if(S.Cursors.Count>0){var sel=Selected;p.Children.Add(Card(Column(Row(T("크기","Size"),CursorName(sel),Slider(sel.Size,24,96,v=>{sel.Size=v;Save();},"px")),Row(T("디자인","Design"),SkinName(FindSkin(sel.SkinId)),Button(T("디자인 고르기","Choose design"),()=>{S.Page="skins";Save();Render();}))),14));}
  p.Children.Add(Text(T("단축키","Shortcuts"),15,false,FontWeights.SemiBold));
  p.Children.Add(Card(Column(new[]{("Ctrl + Alt + M",T("커서 부르기 · 돌려보내기","Summon · send back")),("Ctrl + Alt + N",T("지금 커서 옆에 새 커서","A new cursor beside the current one")),("Ctrl + Alt + 1–9",T("그 커서로 바꾸기","Switch to that cursor")),("Ctrl + Alt + Backspace",T("지금 커서 지우기","Remove the current cursor")),(T("한/영","Han/Eng"),T("부른 동안 한글 입력 켜기 · 끄기","Korean input on or off while summoned"))}.Select(x=>(UIElement)Row(x.Item1,x.Item2,null)).ToArray()),14));
  return p;
 }
 StackPanel MonitorPage(){
  var p=PageHead(T("관제","Monitor"),T("누가 포인터를 쓰는지, 커서들이 어느 창에 있는지 봅니다.","See who drives the pointer and where each cursor works."));
  var v=new MonitorView{window=this,owner=Text("",14),position=Text("",13),aiWindow=Text("",13),last=Text("",13),permission=Text("",13),canvas=new Canvas{Height=240,ClipToBounds=true},mine=new StackPanel(),log=new StackPanel()};
  p.Children.Add(Card(Column(Row(T("포인터 주인","Pointer owner"),null,v.owner),Row(T("실제 포인터","Real pointer"),null,v.position),Row(T("AI 가 쓰는 창","AI's window"),null,v.aiWindow),Row(T("마지막 AI 입력","Last AI input"),null,v.last),Row(T("AI 허락","AI permission"),null,v.permission)),14));
  p.Children.Add(Card(v.canvas,8));p.Children.Add(Text(T("내 커서","My cursors"),15,false,FontWeights.SemiBold));p.Children.Add(v.mine);p.Children.Add(Text(T("다른 프로그램의 입력","Input from other programs"),15,false,FontWeights.SemiBold));p.Children.Add(v.log);
  // Each visit makes a new one-second timer. The first Refresh is queued on the dispatcher, so it
  // runs after Render has put this page in place instead of waiting a second for the first tick.
  updateMonitorView=v.Refresh;monitorTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};monitorTimer.Tick+=v.Tick;monitorTimer.Start();Dispatcher.InvokeAsync(v.Refresh);return p;
 }
 StackPanel SkinsPage(){
  var p=PageHead(T("디자인","Designs"),T("디자인을 눌러 자세히 보고 적용합니다.","Open a design to preview and apply it."));
  // Pass() starts the trial clock on its first call; that start is saved at once so a restart does not reset it.
  var api=new StoreApi(store);var trial=S.TrialStart;var pass=api.Pass();if(trial!=S.TrialStart)Save();
  // Any other pass state is shown as using the app without the store.
  var state=pass.State switch{"trial"=>T($"체험 중 · {pass.DaysLeft}일 남음",$"Trial · {pass.DaysLeft} days left"),"active"=>T($"연간 이용권 · {pass.Until:yyyy-MM-dd}까지",$"Annual pass · until {pass.Until:yyyy-MM-dd}"),"expired"=>T("체험이 끝났습니다","Trial ended"),_=>T("결제 서버 없이 쓰는 중","Using without the store")};
  p.Children.Add(Card(Row(state,T($"남은 크레딧 {api.CreditsLeft}개",$"{api.CreditsLeft} credits left"),Buttons(Button(T("연간 이용권","Annual pass"),ShowPass),Button(T("구매 복원","Restore purchases"),ShowRestore))),14));
  // Categories appear in the order their first skin appears in store.Skins. A skin that is not
  // available shows its price instead.
  foreach(var g in store.Skins.GroupBy(x=>x.Category)){p.Children.Add(Text(CategoryName(g.Key),15,false,FontWeights.SemiBold));var wrap=new WrapPanel{Margin=new(0,6,0,14)};foreach(var skin in g){var b=Button("",()=>ShowSkin(skin));b.Content=Column(SkinImage(skin.Id,48),Text(SkinName(skin),12),Text(Available(skin)?T("사용 가능","Available"):$"${skin.Price}",11,true));b.Width=120;b.Margin=new(0,0,8,8);wrap.Children.Add(b);}p.Children.Add(wrap);}
  return p;
 }
 StackPanel AgentPage(){
  var p=PageHead(T("에이전트","Agent"),T("다른 프로그램(AI)과 자동화 커서가 무엇을 할 수 있는지 정합니다.","Decide what other programs (AI) and automation cursors may do."));
  // Each AI control goes through Apply, so all three settings reach the engine together before the
  // save. The modes order must match the order of the choice labels.
  var modes=new[]{"ask","allow","block"};void Apply(){engine.ConfigureAi(S.AiMode,S.AiSeconds,S.AiTimeoutAllows);Save();}
  // An unknown mode is shown as Ask.
  p.Children.Add(Card(Column(Row(T("다른 프로그램(AI)의 입력","Input from other programs (AI)"),engine.AiStateText(S.Language=="en"),Choice(new[]{T("물어보기","Ask"),T("늘 허용","Always allow"),T("늘 막기","Always block")},Math.Max(0,Array.IndexOf(modes,S.AiMode)),i=>{S.AiMode=modes[i];Apply();},150)),
   Row(T("답할 시간","Time to answer"),null,Slider(S.AiSeconds,5,60,v=>{S.AiSeconds=(int)v;Apply();},T("초","s"))),SetupCheck(T("답이 없으면 허용","Allow when there is no answer"),S.AiTimeoutAllows,v=>{S.AiTimeoutAllows=v;Apply();}),
   Row(T("AI 커서 디자인","AI cursor design"),SkinName(FindSkin(S.AgentSkin)),SkinImage(S.AgentSkin,32),()=>{S.Page="skins";Save();Render();})),14));
  p.Children.Add(Text(T("자동화 커서","Automation cursors"),15,false,FontWeights.SemiBold));
  foreach(var role in S.AutoRoles.ToList())p.Children.Add(Card(Row(role.Name,RankName(role.Rank)+(role.Apps.Count>0?" · "+string.Join(", ",role.Apps):""),SkinImage(role.SkinId,24),()=>EditRole(role)),12));
  // Picks the lowest free number. Count roles can use at most Count of the Count + 1 candidates,
  // so First always finds one. With "Automation 1" and "Automation 3", n is 2. The role is added
  // before the editor opens and saved after it closes.
  p.Children.Add(Buttons(Button(T("자동화 커서 추가","Add automation cursor"),()=>{var n=Enumerable.Range(1,S.AutoRoles.Count+1).First(i=>S.AutoRoles.All(x=>x.Name!=T($"자동화 {i}",$"Automation {i}")));var r=new AutoRole{Name=T($"자동화 {n}",$"Automation {n}"),SkinId=S.AgentSkin};S.AutoRoles.Add(r);EditRole(r);Save();Render();})));
  // Pausing is handed straight to the desk and is not written through Save.
  p.Children.Add(SetupCheck(T("자동화 커서 모두 멈추기","Pause all automation cursors"),desk.Paused,v=>desk.Paused=v));
  // Without a server both boxes are empty. They are read-only so the values can be copied but not
  // edited.
  p.Children.Add(Card(Column(Row(T("에이전트 API 주소","Agent API address"),null,new TextBox{Text=App.Server?.Address??"",IsReadOnly=true,MinWidth=260}),Row(T("열쇠","Token"),null,new TextBox{Text=App.Server?.Token??"",IsReadOnly=true,MinWidth=260}),Text(T("이 컴퓨터에서만 받습니다. 주소와 열쇠는 agent.json 에도 있습니다.","Local only. The address and token are also in agent.json."),12,true)),14));
  return p;
 }
 StackPanel SettingsPage(){
  var p=PageHead(T("설정","Settings"),T("이 기기에만 저장됩니다.","Saved on this device only."));
  // A language change rebuilds the whole window, because every label is fixed when it is built.
  p.Children.Add(Card(Column(Row(T("언어","Language"),null,Choice(new[]{"한국어","English"},S.Language=="en"?1:0,i=>{S.Language=i==1?"en":"ko";Save();Render();},150)),SetupCheck(T("움직임 줄이기","Reduce motion"),S.ReduceMotion,v=>{S.ReduceMotion=v;Save();}),
   SetupCheck(T("Windows 로그인 시 실행 · 선호도만 저장","Launch at Windows sign-in · saves a preference only"),S.LaunchAtLoginPreference,v=>{S.LaunchAtLoginPreference=v;Save();}),Row(T("시작하기","Getting started"),T("안내를 다시 봅니다","Take the tour again"),Button(T("열기","Open"),()=>ShowOnboarding(S.LaunchAtLoginPreference)))),14));
  return p;
 }
}
