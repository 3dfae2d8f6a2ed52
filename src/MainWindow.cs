using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MultiCursor.Windows.Engine;
using Media = System.Windows.Media;
namespace MultiCursor.Windows;
public sealed partial class MainWindow:Window{
 private void ShowSkin(Skin skin,Window? owner=null,Action<Skin>? choose=null,bool draftChoice=false){
  var dlg=Dialog(SkinName(skin),675);if(owner!=null)dlg.Owner=owner;dlg.SizeToContent=SizeToContent.Manual;dlg.Height=Math.Min(800,SystemParameters.WorkArea.Height-65);var b=DialogBody(dlg);b.Margin=new(25,20,25,18);var root=new DockPanel();dlg.Content=root;
  string state="default";bool accepted=false;int target=Math.Max(0,S.Cursors.IndexOf(Selected));
  string[] states={"default","pointer","active","wait"};string[] names={T("기본","Default"),T("포인터","Pointer"),T("클릭","Click"),T("대기","Wait")};
  b.Children.Add(Text(SkinName(skin),25,false,System.Windows.FontWeights.SemiBold));var meta=Text(CategoryName(skin.Category)+" · "+FormName(skin.Form),12);meta.Margin=new(0,7,0,10);b.Children.Add(meta);
  var intro=Text(SkinDescription(skin),13);intro.Margin=new(0,0,0,18);b.Children.Add(intro);
  var mainImage=SkinImage(skin.Id,126);var mainSurface=new Border{Height=156,CornerRadius=new(8),Background=Media.Brushes.White,BorderBrush=Brush("StrokeBrush"),BorderThickness=new(1),Child=mainImage};b.Children.Add(mainSurface);
  var stateButtons=new List<Button>();var grid=new System.Windows.Controls.Primitives.UniformGrid{Columns=4,Margin=new(0,12,0,17)};var pixelImages=new List<(Image Image,int Size)>();var pixelSurfaces=new List<Border>();
  // Each button captures its own key and label copies, so the click handler swaps the main image,
  // every real-size preview and the accent border to that state. The Tag holds the state key,
  // which is what the highlight comparison reads.
  for(int i=0;i<states.Length;i++){string key=states[i];string label=names[i];var caption=Text(label,11);caption.TextAlignment=TextAlignment.Center;var stateButton=Button("",()=>{state=key;mainImage.Source=AssetImage(Path.Combine("Skins",skin.Id,state+".png"));foreach(var pair in pixelImages)SetPixelImageSource(pair.Image,skin.Id,state,pair.Size);foreach(var button in stateButtons)button.BorderBrush=(string?)button.Tag==state?Brush("AccentBrush"):Brush("StrokeBrush");},false);stateButton.Content=Column(SkinImage(skin.Id,48,key),caption);stateButton.Tag=key;stateButton.Margin=new(0,0,7,0);stateButton.Padding=new(8);stateButton.BorderBrush=key==state?Brush("AccentBrush"):Brush("StrokeBrush");System.Windows.Automation.AutomationProperties.SetName(stateButton,label+T(" 상태 미리보기"," state preview"));stateButtons.Add(stateButton);grid.Children.Add(stateButton);}
  b.Children.Add(grid);
  b.Children.Add(Row(T("실제 크기 비교","Actual-size comparison"),T("선택한 상태를 화면 픽셀 크기로 비교합니다","Compare the selected state in screen pixels"),Choice(new[]{T("밝은 배경","Light background"),T("어두운 배경","Dark background")},0,index=>{Media.Brush bg=index==0?Media.Brushes.White:new SolidColorBrush(Color.FromRgb(0x24,0x24,0x26));mainSurface.Background=bg;foreach(var surface in pixelSurfaces)surface.Background=bg;},155)));
  var sizes=new System.Windows.Controls.Primitives.UniformGrid{Columns=3,Margin=new(0,12,0,8)};
  // Each real-size image is stored with its pixel size so a state change can reload it at the same
  // size. Each frame is stored so the light or dark background choice can repaint it.
  foreach(int size in new[]{32,48,64}){var image=PixelSkinImage(skin.Id,size,state);pixelImages.Add((image,size));var frame=new Border{Height=83,Background=Media.Brushes.White,BorderBrush=Brush("StrokeBrush"),BorderThickness=new(1),CornerRadius=new(5),Child=image};pixelSurfaces.Add(frame);var caption=Text($"{size} px",12);caption.TextAlignment=TextAlignment.Center;caption.Margin=new(0,7,0,0);var item=Column(frame,caption);item.Margin=new(0,0,9,0);sizes.Children.Add(item);}
  b.Children.Add(sizes);
  var sizeHint=Text(T("Windows 디스플레이 배율을 보정합니다. 위의 큰 이미지는 확대 미리보기입니다.","Adjusted for Windows display scaling. The large image above is an enlarged preview."),11);sizeHint.Margin=new(0,0,0,19);b.Children.Add(sizeHint);
  // With no choose callback the user picks a target cursor, and the list has one more entry than
  // S.Cursors. With a callback the choice is handed back to the caller and the target is ignored.
  if(choose==null){var labels=S.Cursors.Select(CursorName).Append(T("AI 커서","AI cursor")).ToList();b.Children.Add(Row(T("적용할 커서","Apply to"),null,Choice(labels,target,index=>target=index,210)));}else{b.Children.Add(Text(draftChoice?T("선택한 디자인은 온보딩 초안에만 반영되며 마지막 단계에서 저장됩니다.","Your selection stays in the onboarding draft until you finish its last step."):T("선택한 커서에 이 디자인을 적용합니다.","Apply this design to the selected cursor."),12));}
  var purchase=Text(Available(skin)?T("이 기기의 디자인 설정만 변경합니다.","Changes only the design preference on this device."):T("크레딧 5개 $4.99 · 컬렉션 $2.99 · 전부 $9.99. 달러로 결제합니다.","5 credits $4.99 · $2.99 per collection · $9.99 for all. Charged in US dollars."),12);purchase.Margin=new(0,14,0,0);b.Children.Add(purchase);
  var actionButton=Button(choose!=null?T("이 디자인 선택","Choose this design"):Available(skin)?T("적용","Apply"):T("구매","Buy"),()=>{accepted=true;dlg.DialogResult=true;},true);
  var actions=Buttons([Button(T("닫기","Close"),dlg.Close),actionButton]);actions.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;actions.Margin=new(20,14,18,16);
  var footer=new Border{BorderThickness=new(0,1,0,0),BorderBrush=Brush("StrokeBrush"),Background=Brush("CardBrush"),Child=actions};DockPanel.SetDock(footer,Dock.Bottom);root.Children.Add(footer);root.Children.Add(new ScrollViewer{Content=b,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
  // Only the action button sets accepted. Close and the title-bar close leave it false, so nothing
  // is applied or bought.
  dlg.ShowDialog();if(!accepted)return;
  if(choose!=null){choose(skin);return;}
  // Checkout runs modally and may close without a grant, so Available is checked again afterwards;
  // the design is applied only once it is really unlocked.
  if(!Available(skin)){ShowCheckout(skin);if(!Available(skin))return;}
  // target equals S.Cursors.Count only when the extra "AI cursor" entry appended to the list was
  // picked, so that index writes AgentSkin instead of a cursor. The index was taken when the
  // dialog opened, so it assumes S.Cursors did not change while the dialog was up.
  if(target<S.Cursors.Count)S.Cursors[target].SkinId=skin.Id;else S.AgentSkin=skin.Id;Save();Render();
 }
 /// <summary>
 /// Offers credits, the skin's collection or everything, plus spending a credit already owned when
 /// any are left. The purchase only unlocks after the server confirms it through polling.
 /// </summary>
 private void ShowCheckout(Skin skin){
  var api=new Engine.StoreApi(store);
  // The "all" count covers only priced designs, matching the grant handling below, which unlocks
  // only skins with Price > 0.
  var premium=store.Skins.Count(x=>x.Price>0);
  var inCategory=store.Skins.Count(x=>x.Category==skin.Category);
  var options=new[]{("credits:5",T("크레딧 5개 · 원하는 디자인 5개를 골라 엽니다","5 credits · pick any 5 designs"),"$4.99"),("collection:"+skin.Category,T($"{CategoryName(skin.Category)} 컬렉션 {inCategory}종",$"{CategoryName(skin.Category)} collection, {inCategory} designs"),"$2.99"),("all",T($"전체 디자인 {premium}종",$"All {premium} premium designs"),"$9.99")};
  int picked=0;bool agreed=false;var cancel=new System.Threading.CancellationTokenSource();var dialog=new Window{Owner=this,Title=T("구매","Buy"),Width=460,SizeToContent=SizeToContent.Height,
   WindowStartupLocation=WindowStartupLocation.CenterOwner,ResizeMode=ResizeMode.NoResize,Background=Brush("CanvasBrush")};
  var panel=new StackPanel{Margin=new(22)};int left=api.CreditsLeft;
  // The credit button is disabled while its request runs and turned back on in finally, so a
  // double click cannot spend two credits. A refused credit leaves the dialog open and says so.
  if(left>0){var creditStatus=Text("",12);var use=Button(T($"크레딧으로 열기 · 남은 {left}개",$"Use a credit · {left} left"),()=>{},true);use.IsEnabled=api.Base!=null;use.Click+=async(_,_)=>{use.IsEnabled=false;creditStatus.Text=T("크레딧으로 여는 중…","Opening with credit...");try{if(await api.Redeem(skin.Id)){S.UnlockedSkins=[.. S.UnlockedSkins,skin.Id];Save();await Flush();dialog.Close();MessageBox.Show(T("크레딧으로 열었습니다.","Unlocked with a credit."),Strings.Value.AppName);}else creditStatus.Text=T("크레딧을 쓰지 못했습니다.","Could not use a credit.");}catch(OperationCanceledException){}catch(Exception ex){creditStatus.Text=ex.Message;}finally{use.IsEnabled=api.Base!=null;}};panel.Children.Add(use);panel.Children.Add(creditStatus);}
  for(int i=0;i<options.Length;i++){int n=i;var option=new RadioButton{Content=options[i].Item2+"   "+options[i].Item3,IsChecked=n==0,Margin=new(0,4,0,4),GroupName="buy"};option.Checked+=(_,_)=>picked=n;panel.Children.Add(option);}
  var email=new TextBox{Text=S.BillingEmail,Padding=new(6,4,6,4),Margin=new(0,4,0,10)};var emailLabel=Text(T("구매 내역을 받을 이메일","Email for your receipt"),12);emailLabel.Margin=new(0,12,0,0);panel.Children.Add(emailLabel);panel.Children.Add(email);
  var pay=Button(T("달러로 결제","Pay in USD"),()=>{},true);
  var status=Text(api.Base==null?T("결제 서버 연결 전입니다.","The payment server is not connected yet."):"",12);
  // Pay needs consent, a connected server and an email containing '@'. This is called on every
  // change to those, and once at the start.
  void RefreshPay()=>pay.IsEnabled=agreed&&api.Base!=null&&email.Text.Trim().Contains('@');
  email.TextChanged+=(_,_)=>RefreshPay();
  var consent=new CheckBox{Content=new TextBlock{Text=T("디지털 콘텐츠로 결제 즉시 제공되어, 사용 후 청약철회가 제한될 수 있음을 확인했습니다.","I understand this digital content is delivered right after payment and withdrawal may be limited once used."),TextWrapping=TextWrapping.Wrap,FontSize=12,Foreground=Brush("TextBrush")},Margin=new(0,0,0,8)};
  consent.Checked+=(_,_)=>{agreed=true;RefreshPay();};consent.Unchecked+=(_,_)=>{agreed=false;RefreshPay();};
  panel.Children.Add(consent);panel.Children.Add(status);
  // The checkout page opens in the default browser. The dialog stays open and keeps polling with
  // the same token, so Cancel or closing the window stops the wait.
  pay.Click+=async(_,_)=>{pay.IsEnabled=false;status.Text=T("결제 창을 여는 중…","Opening checkout...");try{var launch=await api.Checkout(options[picked].Item1,email.Text.Trim(),cancel.Token);System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(launch.Checkout!){UseShellExecute=true});status.Text=T("결제를 완료하면 자동으로 열립니다. 이 창을 닫아도 됩니다.","When payment is complete this unlocks automatically. You can close this window.");
   // A null poll result means no confirmation arrived in time. The order may still have been paid,
   // which is why the user is pointed to restore.
   if(await api.Poll(launch.Order!,launch.PollToken!,cancel.Token)is not{} granted){status.Text=T("결제 확인을 시간 안에 받지 못했습니다. 완료했다면 주문번호로 복원하세요.","We did not confirm payment in time. If you paid, restore with your order number.");return;}
   // A skin grant adds one id. Collection and "all" grants use Union so ids already unlocked are
   // not repeated.
   if(granted.Type=="skin"){if(granted.SkinId!=null)S.UnlockedSkins=[.. S.UnlockedSkins,granted.SkinId];}
   else{S.UnlockedSkins=S.UnlockedSkins.Union(store.Skins.Where(x=>x.Price>0&&(granted.Type=="all"||x.Category==granted.Category)).Select(x=>x.Id)).ToArray();}
   Save();dialog.Close();MessageBox.Show(T("결제가 완료되었습니다.","Purchase complete."),Strings.Value.AppName);
  }catch(OperationCanceledException){pay.IsEnabled=true;}catch(Exception ex){status.Text=ex.Message;pay.IsEnabled=true;}};
  RefreshPay();
  var actions=Buttons([Button(T("취소","Cancel"),()=>{cancel.Cancel();dialog.Close();}),pay]);actions.Margin=new(0,16,0,0);actions.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;panel.Children.Add(actions);
  // Closing the window any way cancels the token, so a pending Poll does not keep running after
  // the dialog is gone.
  dialog.Content=panel;dialog.Closed+=(_,_)=>cancel.Cancel();dialog.ShowDialog();
 }
 private void ShowPass(){
  var api=new Engine.StoreApi(store);bool agreed=false;var cancel=new System.Threading.CancellationTokenSource();
  var dialog=new Window{Owner=this,Title=T("연간 이용권","Annual pass"),Width=440,SizeToContent=SizeToContent.Height,
   WindowStartupLocation=WindowStartupLocation.CenterOwner,ResizeMode=ResizeMode.NoResize,Background=Brush("CanvasBrush")};
  var panel=new StackPanel{Margin=new(22)};
  panel.Children.Add(Text(T("연간 이용권 $29","Annual pass $29"),16,false,System.Windows.FontWeights.SemiBold));
  foreach(var line in new[]{T("커서 여러 개와 모니터별 고정","Multiple cursors and per-display pinning"),T("자동화 커서와 관제","Automation cursors and monitoring"),T("1년 동안 자동 업데이트","Automatic updates for one year")})
   panel.Children.Add(Text("· "+line,13,false));
  var terms=Text(T("한 번만 결제합니다. 자동으로 갱신되지 않고, 남은 기간이 있으면 그 뒤로 1년이 더해집니다.","You pay once. It never renews automatically, and any remaining time is kept with a year added after it."),12);terms.TextWrapping=TextWrapping.Wrap;terms.Margin=new(0,8,0,8);panel.Children.Add(terms);
  var email=new TextBox{Text=S.BillingEmail,Padding=new(6,4,6,4),Margin=new(0,4,0,10)};panel.Children.Add(Text(T("구매 내역을 받을 이메일","Email for your receipt"),12));panel.Children.Add(email);
  var pay=Button(T("달러로 결제","Pay in USD"),()=>{},true);var status=Text(api.Base==null?T("결제 서버 연결 전입니다.","The payment server is not connected yet."):"",12);
  void RefreshPay()=>pay.IsEnabled=agreed&&api.Base!=null&&email.Text.Trim().Contains('@');
  email.TextChanged+=(_,_)=>RefreshPay();
  var consent=new CheckBox{Content=new TextBlock{Text=T("디지털 콘텐츠로 결제 즉시 제공되어, 사용 후 청약철회가 제한될 수 있음을 확인했습니다.","I understand this digital content is delivered right after payment and withdrawal may be limited once used."),TextWrapping=TextWrapping.Wrap,FontSize=12,Foreground=Brush("TextBrush")},Margin=new(0,0,0,8)};
  consent.Checked+=(_,_)=>{agreed=true;RefreshPay();};consent.Unchecked+=(_,_)=>{agreed=false;RefreshPay();};
  panel.Children.Add(consent);panel.Children.Add(status);
  pay.Click+=async(_,_)=>{pay.IsEnabled=false;status.Text=T("결제 창을 여는 중…","Opening checkout...");try{var launch=await api.Checkout("pass",email.Text.Trim(),cancel.Token);System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(launch.Checkout!){UseShellExecute=true});status.Text=T("결제를 완료하면 자동으로 열립니다. 이 창을 닫아도 됩니다.","When payment is complete this unlocks automatically. You can close this window.");
   if(await api.Poll(launch.Order!,launch.PollToken!,cancel.Token)is not{} grant){status.Text=T("결제 확인을 시간 안에 받지 못했습니다. 완료했다면 주문번호로 복원하세요.","We did not confirm payment in time. If you paid, restore with your order number.");return;}
   // Any grant type other than "pass" is refused, so the pass dialog cannot record a different
   // product as a pass.
   if(grant.Type!="pass"){status.Text=T("결제 내용을 확인하지 못했습니다. 이전 영수증을 복원하세요.","We could not confirm this payment. Restore your previous receipt.");return;}
   // The license key is replaced only when the grant carries a non-empty one, so an existing key
   // survives a grant without one.
   S.PassExpires=grant.PassExpires;if(grant.ActivationKey is{Length:>0})S.LicenseKey=grant.ActivationKey;
   Save();dialog.Close();MessageBox.Show(T("연간 이용권이 열렸습니다. 모든 디자인과 구매 예정인 기능이 1년 동안 사용할 수 있습니다.","The annual pass is now active. Every design and the features we add during the next year are available."),Strings.Value.AppName);
  }catch(OperationCanceledException){pay.IsEnabled=true;}catch(Exception ex){status.Text=ex.Message;pay.IsEnabled=true;}};
  RefreshPay();
  var actions=Buttons([Button(T("취소","Cancel"),()=>{cancel.Cancel();dialog.Close();}),pay]);actions.Margin=new(0,16,0,0);actions.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;panel.Children.Add(actions);
  dialog.Content=panel;dialog.Closed+=(_,_)=>cancel.Cancel();dialog.ShowDialog();
 }
 private void ShowRestore(){
  var api=new Engine.StoreApi(store);var dialog=new Window{Owner=this,Title=T("구매 복원","Restore purchases"),Width=400,SizeToContent=SizeToContent.Height,WindowStartupLocation=WindowStartupLocation.CenterOwner,ResizeMode=ResizeMode.NoResize,Background=Brush("CanvasBrush")};
  var panel=new StackPanel{Margin=new(22)};
  var email=new TextBox{Text=S.BillingEmail,Padding=new(6,4,6,4),Margin=new(0,4,0,10)};
  var order=new TextBox{Padding=new(6,4,6,4),Margin=new(0,4,0,10)};
  var status=Text(api.Base==null?T("결제 서버 연결 전입니다.","The payment server is not connected yet."):"",12);
  panel.Children.Add(Text(T("이메일","Email"),12));panel.Children.Add(email);
  panel.Children.Add(Text(T("주문번호","Order number"),12));panel.Children.Add(order);panel.Children.Add(status);
  var restore=Button(T("복원","Restore"),()=>{},true);restore.IsEnabled=api.Base!=null;
  // A null count means no purchase matched, and nothing is saved. Any non-null count, including
  // zero, is saved.
  restore.Click+=async(_,_)=>{var count=await api.Restore(email.Text.Trim(),order.Text.Trim());status.Text=count is{} n?T($"{n}건을 복원했습니다.",$"Restored {n}."):T("맞는 구매를 찾지 못했습니다.","No matching purchase found.");if(count!=null)Save();};
  // The main view is re-rendered on Close, so restored unlocks show up once the dialog is
  // dismissed.
  var actions=Buttons([Button(T("닫기","Close"),()=>{dialog.Close();Render();}),restore]);actions.Margin=new(0,16,0,0);actions.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;panel.Children.Add(actions);
  dialog.Content=panel;dialog.ShowDialog();
 }
 static readonly string[] Pages={"cursors","monitor","skins","agent","chat","settings"};
 static readonly Media.Brush AiBrush=new SolidColorBrush(Color.FromRgb(139,92,246));
}
