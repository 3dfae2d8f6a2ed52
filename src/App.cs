using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MultiCursor.Windows.Engine;
namespace MultiCursor.Windows;
public sealed class App:Application{
 public static AgentServer? Server{get;private set;}
 static readonly object logLock=new();
 [STAThread]public static void Main(string[] args){
  Native.SetProcessDpiAwarenessContext(-4);var app=new App();
  foreach(var(key,rgb)in new[]{("CanvasBrush",0xF5F5F7),("CardBrush",0xFFFFFF),("StrokeBrush",0xDDDDE3),("TextBrush",0x1D1D1F),("MutedBrush",0x6E6E73),("AccentBrush",0x2563EB)})app.Resources[key]=new SolidColorBrush(Color.FromRgb((byte)(rgb>>16),(byte)(rgb>>8),(byte)rgb));
  var store=new AppStore();var s=store.State;var engine=new CursorEngine(store);engine.ConfigureAi(s.AiMode,s.AiSeconds,s.AiTimeoutAllows);engine.Start();app.Exit+=(_,_)=>engine.Stop();
  var desk=new AutoDesk(engine,store,app.Dispatcher);desk.Sync();Server=new AgentServer(desk,app.Dispatcher);Server.Start();
  if(args.Contains("--selftest")){app.ShutdownMode=ShutdownMode.OnExplicitShutdown;app.Startup+=(_,_)=>SelfTest.Run(app.Dispatcher,args);app.Run();}
  else{app.ShutdownMode=ShutdownMode.OnMainWindowClose;var main=new MainWindow(store,engine,desk);app.MainWindow=main;app.Run(main);}
 }
 public static void Log(string text){lock(logLock){Directory.CreateDirectory(AppStore.Folder);File.AppendAllText(Path.Combine(AppStore.Folder,"log.txt"),$"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");}}
}
