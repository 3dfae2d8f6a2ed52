/*
 * Runs two step-by-step setup dialogs inside MainWindow: a four-step simulated installer and a
 * five-step onboarding flow that edits one cursor profile. Each ShowStep rebuilds the whole page
 * through SetupFrame from fields indexed by step, so navigation always means changing a field and
 * then calling ShowStep again. The installer's progress moves forward in Tick until it reaches
 * 100, and ConfirmClose asks before the dialog closes while the simulation is running. Onboarding
 * keeps a draft of the name, skin, size and launch preference, which FirstCursorPage edits. Finish
 * writes that draft into the settings, saves it, and rolls everything back if the save fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace MultiCursor.Windows;

public sealed partial class MainWindow : Window
{
    private sealed partial class InstallSteps
    {
        /// <summary>
        /// Builds the installer page for the current step (0 to 3): the step label, the button set,
        /// the title and subtitle, and the step's own content. All controls are recreated on each
        /// call, so any state that must survive lives in fields.
        /// </summary>
        internal void ShowStep()
        {
            // The step label indexes this array with step, so step must stay within 0 to 3.
            var steps = new[] { window.T("환영합니다", "Welcome"), window.T("설치 옵션", "Installation options"), window.T("설치 진행", "Installation progress"), window.T("완료", "Complete") };
            var stepLabel = window.T($"{step+1}/4단계 · {steps[step]}", $"Step {step+1} of 4 · {steps[step]}");
            // Back is created on every step but only added to the page on step 1, and it goes only
            // from step 1 to step 0. Once the simulation starts there is no way back.
            var back=window.Button(window.T("뒤로","Back"),()=>{if(step==1){step=0;ShowStep();}},false); back.IsEnabled=step==1;
            // On step 3 this button reads Close instead of Cancel. In both cases it closes the
            // dialog.
            var cancel=window.Button(step==3?window.T("닫기","Close"):window.T("취소","Cancel"),()=>dialog.Close(),false);
            // The step 1 to 2 transition resets progress to 0 and sets installing before ShowStep()
            // rebuilds the page, so the new progress controls start at 0 and the closing handler
            // knows to confirm. The timer starts only after the controls exist. The primary button
            // is disabled on step 2 so the simulation cannot be skipped; step 3 is reached only
            // from the timer.
            var primary=window.Button(step==1 ? window.T("설치 미리보기","Preview installation") : step==3 ? window.T("앱 열기","Open app") : window.T("다음","Next"),()=>{ if(step==0){step=1;ShowStep();} else if(step==1){step=2;progress=0;installing=true;ShowStep();timer.Start();} else if(step==3){openOnboarding=true;dialog.Close();}},true); primary.IsEnabled=step!=2;
            // Step 2 shows Cancel alone, so the only way to leave the running simulation is to
            // close the dialog.
            var buttons=step==0?window.Buttons(cancel,primary):step==1?window.Buttons(back,cancel,primary):step==2?window.Buttons(cancel):window.Buttons(cancel,primary);
            // The discard arm covers step 3, the completion page.
            var (title,subtitle)=step switch { 0=>(window.T("멀티 커서를 만나보세요","Meet Multi Cursor"),window.T("나만의 커서를 위한 작은 시작. Windows에 익숙한 설정으로 준비하세요.","A small start for your own cursors. Set up in a familiar Windows window.")), 1=>(window.T("원하는 방식으로 설치하세요","Set it up your way"),window.T("현재 사용자 계정에 설치하는 화면을 미리 확인합니다.","Preview installation options for the current user account.")), 2=>(window.T("설치를 미리 보고 있어요","Previewing installation"),window.T("아래 진행 상태는 시뮬레이션입니다. 실제로 설치하지 않습니다.","The progress below is simulated. Nothing is actually installed.")), _=>(window.T("설치 미리보기가 완료됐어요","Setup preview complete"),window.T("이제 앱을 열어 첫 커서와 기본 설정을 준비해 보세요.","Open the app to choose your first cursor and preferences."))};
            // ShowStep is passed as the rebuild callback. Each step's content is appended to the
            // Children of the returned frame.
            var frame=window.SetupFrame(dialog,title,subtitle,stepLabel,ShowStep,buttons,true);
            if(step==0) {
                frame.Children.Add(new System.Windows.Controls.Image{ Source=window.AssetImage("logo.png"),Width=115,Height=115,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Margin=new Thickness(0,0,0,21)});
                // The skin count appears both in the card text and in the large number on the
                // right, so both match the store's current Skins list.
                frame.Children.Add(window.Card(window.Row(window.T("나에게 맞는 커서","A cursor that feels like you"),window.T($"{window.store.Skins.Count}가지 디자인과 여러 커서의 움직임을 한곳에서",$"{window.store.Skins.Count} designs and multiple cursor previews in one place"),window.Text(window.store.Skins.Count.ToString(),20,false,FontWeights.SemiBold)),17)); frame.Children.Add(window.Text(window.T("버전 0.2.0 시험판 · Windows 10/11 · 현재 사용자","Version 0.2.0 test · Windows 10/11 · Current user"),12,true));
            } else if(step==1) {
                frame.Children.Add(window.Text(window.T("설치 위치","Install location"),13,false,FontWeights.SemiBold));
                // The install target is shown read-only because this page only previews the
                // install. The same target appears again on the completion page.
                var location=new TextBox{Text=target,IsReadOnly=true,Margin=new Thickness(0,9,7,7),TextWrapping=TextWrapping.Wrap};
                AutomationProperties.SetName(location,window.T("설치 위치 미리보기","Install location preview"));
                frame.Children.Add(location);
                var locationNote=window.Text(window.T("현재 사용자만 사용 · 관리자 권한이 필요하지 않는 설치 위치","Current user only · An install location that does not require administrator rights"),12,true); locationNote.Margin=new Thickness(0,0,0,18); frame.Children.Add(locationNote);
                // The check callbacks write straight into the fields, so the choices survive going
                // Back and every rebuild. The completion page reads desktopShortcut.
                frame.Children.Add(window.Card(window.Column(window.SetupCheck(window.T("바탕 화면에 바로가기 만들기","Create a desktop shortcut"),desktopShortcut,value=>desktopShortcut=value),window.SetupCheck(window.T("Windows 로그인 시 멀티 커서 실행","Launch Multi Cursor when I sign in to Windows"),launchAtLogin,value=>launchAtLogin=value)),17));
                frame.Children.Add(window.Text(window.T("옵션은 설치 화면 체험에만 사용됩니다. 로그인 시 실행 선호도는 다음 시작하기 화면에서 완료할 때 저장됩니다.","These options are used only for this setup preview. The launch-at-login preference is saved when you finish the next getting-started flow."),12,true));
            } else if(step==2) {
                // The progress controls are kept in fields so that UpdateProgress can change them
                // in place on each tick without rebuilding the page.
                progressText=window.Text(window.T($"{progress}% 완료",$"{progress}% complete"),18,false,FontWeights.SemiBold); progressText.Margin=new Thickness(0,15,0,16); frame.Children.Add(progressText);
                progressControl=new ProgressBar{Minimum=0,Maximum=100,Value=progress,Height=6,Foreground=window.Brush("AccentBrush"),Background=window.Brush("StrokeBrush"),Margin=new Thickness(0,0,7,17)}; frame.Children.Add(progressControl);
                progressDetail=window.Text("",13,true); frame.Children.Add(progressDetail);
                var progressNote=window.Text(window.T("실제 파일이나 Windows 설정은 변경되지 않습니다. 취소하면 이 미리보기만 종료됩니다.","No actual files or Windows settings are changed. Cancel closes only this preview."),12,true); progressNote.Margin=new Thickness(0,32,0,0); frame.Children.Add(progressNote);
                // Fills in the detail line, which starts as an empty string, and syncs the new
                // controls with the current progress value.
                UpdateProgress();
            } else {
                frame.Children.Add(window.Card(window.Row(window.T("미리보기 준비 완료","Preview is ready"),window.T("실제 설치를 수행하지 않았습니다","No actual installation was performed"),window.Text("✓",28,false,FontWeights.SemiBold)),22));
                frame.Children.Add(window.Card(window.Row(window.T("설치 위치","Install location"),target,window.Text(window.T("미리보기","Preview"),12,true)),16));
                // The completion page reports only the desktop shortcut choice. launchAtLogin is
                // collected on step 1 but is not shown here.
                frame.Children.Add(window.Card(window.Row(window.T("바탕 화면 바로가기","Desktop shortcut"),window.T("선택 결과만 표시합니다","Shows your preview selection only"),window.Text(desktopShortcut?window.T("선택함","Selected"):window.T("선택 안 함","Not selected"),12,false)),16));
                frame.Children.Add(window.Text(window.T("‘앱 열기’를 선택하면 권한 안내와 첫 커서 설정이 이어집니다.","Choose Open app to continue to permissions and first-cursor setup."),12,true));
            }
        }
        /// <summary>
        /// Each control is null-checked because all three exist only after step 2 has been
        /// rendered. The detail text depends on the progress value: below 35 it is file
        /// preparation, from 35 to 74 it is configuration, and from 75 on it is the final step. For
        /// example, 34 shows preparation and 74 shows configuration.
        /// </summary>
        internal void UpdateProgress(){ if(progressControl!=null)progressControl.Value=progress; if(progressText!=null)progressText.Text=window.T($"{progress}% 완료",$"{progress}% complete"); if(progressDetail!=null)progressDetail.Text=progress<35?window.T("파일 준비 단계를 시뮬레이션하는 중…","Simulating file preparation…"):progress<75?window.T("앱 구성 단계를 시뮬레이션하는 중…","Simulating app configuration…"):window.T("마무리 단계를 시뮬레이션하는 중…","Simulating the final setup step…"); }
        /// <summary>
        /// Progress moves by 2 per tick, or by 8 when ReduceMotion is on. That takes 50 ticks, or
        /// 13 ticks where 12×8=96 and the last tick is clamped by Math.Min. The clamp makes the
        /// equality check reachable. installing is cleared before the rebuild, so closing the
        /// dialog afterwards needs no confirmation.
        /// </summary>
        internal void Tick(object? sender, EventArgs e){progress=Math.Min(100,progress+(window.S.ReduceMotion?8:2));UpdateProgress();if(progress==100){timer.Stop();installing=false;step=3;ShowStep();}}
        /// <summary>
        /// While installing, the timer is paused during the question. If the user declines, the
        /// close is cancelled and the timer resumes. In every other case the timer is stopped and
        /// installing is cleared, so no tick runs after the dialog is gone.
        /// </summary>
        internal void ConfirmClose(object? sender, System.ComponentModel.CancelEventArgs e){if(installing){timer.Stop();if(!window.SetupMessage(dialog,window.T("설치 미리보기 취소","Cancel setup preview"),window.T("설치 미리보기를 취소할까요? 실제 파일이나 설정은 변경되지 않았습니다.","Cancel the setup preview? No actual files or settings have been changed."),true)){e.Cancel=true;timer.Start();return;}}timer.Stop();installing=false;}
    }

    /// <summary>
    /// Holds the onboarding draft and the current step. The fields are public so that
    /// FirstCursorPage and the dialog code can read and write the draft directly. Nothing reaches
    /// the settings until Finish succeeds.
    /// </summary>
    private sealed class OnboardingSteps
    {
        public string draftName = null!;
        public MainWindow window = null!;
        /// <summary>
        /// The profile being edited. Only its Id is used to find the live profile, and its Number
        /// is used for the default display name.
        /// </summary>
        public CursorProfile original = null!;
        public string draftSkin = null!;
        public double draftSize;
        public bool launchAtLogin;
        public Window dialog = null!;
        /// <summary>
        /// Set only after a successful save in Finish.
        /// </summary>
        public bool committed;
        public int step;
        /// <summary>
        /// Set once the shortcut is detected. It switches the step 3 primary label from Skip
        /// practice to Continue and the summary text to Practiced.
        /// </summary>
        public bool practiced;
        /// <summary>
        /// Points to the primary button only while step 3 is shown and is null otherwise, so
        /// DetectShortcut relabels the right button.
        /// </summary>
        public Button? practiceNext;
        public Border? practiceCard;
        /// <summary>
        /// Flips on each detected shortcut. The practice card is drawn at opacity 1 when this is
        /// true and at .35 when it is false, including after rebuilds.
        /// </summary>
        public bool practiceVisible;
        public TextBlock? practiceResult;
        /// <summary>
        /// Returns the trimmed draft name, so "  Blue " becomes "Blue". If the name is blank or
        /// whitespace, it returns the localized default built from the original profile's Number.
        /// </summary>
        public string DisplayName(){ return !string.IsNullOrWhiteSpace(draftName)?draftName.Trim():window.T($"커서 {original.Number}",$"Cursor {original.Number}"); }
        public void Finish()
        {
            // Looks up the live profile by Id. If it no longer exists, the method returns without
            // saving and the dialog stays open.
            var profile=window.S.Cursors.FirstOrDefault(cursor=>cursor.Id==original.Id);
            if(profile==null)return;
            // Takes a snapshot of every value that is about to change, so that a failed save can
            // restore them exactly.
            var previousName=profile.Name; var previousSkin=profile.SkinId; var previousSize=profile.Size;
            var previousLaunch=window.S.LaunchAtLoginPreference; var previousOnboarding=window.S.OnboardingCompleted;
            // A draft skin that is not yet available is added to DemoUnlocked. The unlocked flag
            // is remembered so that a rollback removes only what this call added.
            bool unlocked=!window.Available(window.FindSkin(draftSkin)); if(unlocked)window.S.DemoUnlocked.Add(draftSkin);
            // A blank name is stored as null rather than as an empty string.
            profile.Name=string.IsNullOrWhiteSpace(draftName)?null:draftName.Trim(); profile.SkinId=draftSkin; profile.Size=draftSize;
            window.S.LaunchAtLoginPreference=launchAtLogin; window.S.OnboardingCompleted=true;
            // Save returns an error text, or null when it succeeds. Every change above stays in
            // memory only until this point.
            var error=window.store.Save();
            if(error!=null)
            {
                // Restores the profile and the settings flags from the snapshot, so a failed save
                // leaves the settings exactly as they were.
                profile.Name=previousName; profile.SkinId=previousSkin; profile.Size=previousSize;
                window.S.LaunchAtLoginPreference=previousLaunch; window.S.OnboardingCompleted=previousOnboarding;
                if(unlocked)window.S.DemoUnlocked.Remove(draftSkin);
                window.SetupMessage(dialog,window.T("설정을 저장하지 못했어요","Could not save settings"),window.T("다시 시도해 주세요.","Please try again.")+"\n\n"+error,false);
                return;
            }
            // Setting DialogResult closes the modal dialog and reports success. Page is set to
            // cursors before the dialog closes.
            committed=true; window.S.Page="cursors"; dialog.DialogResult=true;
        }
        /// <summary>
        /// Builds the onboarding page for steps 0 to 4. The step label indexes the steps array, so
        /// step must stay within that range.
        /// </summary>
        public void ShowStep()
        {
            var steps=new[] { window.T("환영합니다","Welcome"), window.T("권한 안내","Permissions"), window.T("첫 커서","First cursor"), window.T("단축키","Shortcut"), window.T("준비 완료","Ready") };
            // Back is left off the page on step 0. The guard also keeps step from going below
            // zero.
            var back=window.Button(window.T("뒤로","Back"),()=>{if(step>0){step--;ShowStep();}},false);
            var cancel=window.Button(step==0?window.T("나중에","Later"):window.T("취소","Cancel"),()=>dialog.Close(),false);
            // On steps 0 to 3 the primary button moves forward one step. On step 4 it calls Finish
            // instead. On step 3 it reads Skip practice until the shortcut has been practiced.
            var primary=window.Button(step==0?window.T("시작하기","Get started"):step==3&&!practiced?window.T("연습 건너뛰기","Skip practice"):step==4?window.T("멀티 커서 시작","Start Multi Cursor"):window.T("계속","Continue"),()=>{ if(step==4)Finish(); else {step++; ShowStep();}},true);
            practiceNext=step==3?primary:null;
            var buttons=step==0?window.Buttons(cancel,primary):window.Buttons(back,cancel,primary);
            var (title,subtitle)=step switch { 0=>(window.T("커서에 나만의 방식을 더하세요","Make your cursor your own"),window.T("짧은 안내를 따라 커서와 기본 설정을 준비하세요.","Take a short tour to set up your cursor and preferences.")), 1=>(window.T("필요한 권한을 알아보세요","Know what needs permission"),window.T("이 버전은 현재 창 안에서 동작하며, 추가 OS 권한을 요청하지 않습니다.","This version works inside its own window and does not request additional OS permissions.")), 2=>(window.T("첫 커서를 골라보세요","Choose your first cursor"),window.T("이름, 모양, 크기는 마지막 단계에서 완료할 때 저장됩니다.","Your name, design, and size are saved only when you finish the last step.")), 3=>(window.T("한 번 눌러서 바꿔보세요","One shortcut, a quick change"),window.T("이 창에 포커스가 있는 동안 Ctrl + Alt + M을 눌러보세요.","Press Ctrl + Alt + M while this window has focus.")), _=>(window.T("이제 시작할 준비가 됐어요","You’re ready to begin"),window.T("설정을 확인한 뒤 시작하세요. 언제든 설정에서 바꿀 수 있습니다.","Review your choices. You can change them later in Settings."))};
            var frame=window.SetupFrame(dialog,title,subtitle,window.T($"{step+1}/5단계 · {steps[step]}",$"Step {step+1} of 5 · {steps[step]}"),ShowStep,buttons,false);
            if(step==0){
                frame.Children.Add(new System.Windows.Controls.Image{ Source=window.AssetImage("logo.png"),Width=119,Height=119,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Margin=new Thickness(0,0,0,18)});
                frame.Children.Add(window.Card(window.Row(window.T("작은 변화, 익숙한 작업 방식","A small change to a familiar workflow"),window.T("커서 디자인을 고르고 단축키를 연습해 보세요","Pick a cursor design and try the shortcut"),window.Text(window.T("약 1분","About 1 min"),12,true)),18));
                frame.Children.Add(window.Text(window.T("나중에 시작하려면 설정 > 시작하기에서 다시 열 수 있습니다.","You can return any time from Settings > Getting started."),12,true));
            }else if(step==1){
                frame.Children.Add(window.Card(window.Row(window.T("앱 안의 커서 미리보기","In-app cursor preview"),window.T("추가 권한 없이 사용할 수 있습니다","Available without extra permissions"),window.Text(window.T("요청 없음","No request"),12,false)),18));
                frame.Children.Add(window.Card(window.Row(window.T("시스템 포인터 및 다른 앱 제어","System pointer and other-app control"),window.T("이 프론트엔드에는 연결되어 있지 않습니다","Not connected in this frontend"),window.Text(window.T("연결 안 됨","Not connected"),12,true)),18));
                frame.Children.Add(window.Card(window.Row(window.T("Windows 로그인 시 실행","Launch at Windows sign-in"),window.T("선호도만 저장하며 시작 앱에 등록하지 않습니다","Only saves a preference; does not register a startup app"),window.Text(window.T("미리보기","Preview"),12,true)),18));
                var more=window.Button(window.T("권한 안내 자세히 보기","Read permission details"),ShowPermissionDetails,false);
                more.HorizontalAlignment=System.Windows.HorizontalAlignment.Left; more.Margin=new Thickness(0,10,0,0);
                frame.Children.Add(more);
            }else if(step==2){
                var page=new FirstCursorPage{onboarding=this};
                // A null draft name is shown as empty text. MaxLength limits the name to 32
                // characters, and every edit is written back to draftName.
                page.name=new TextBox{Text=draftName??"",MaxLength=32,Margin=new Thickness(0,7,7,12)}; AutomationProperties.SetName(page.name,window.T("커서 이름","Cursor name")); page.name.TextChanged+=page.NameChanged;
                frame.Children.Add(window.Text(window.T("이름","Name"),13,false,FontWeights.SemiBold)); frame.Children.Add(page.name);
                // The preview and the design name start from the current draft, so returning to
                // this step shows the earlier choices.
                page.preview=window.SkinImage(draftSkin,draftSize); page.preview.Margin=new Thickness(0,5,0,5); page.designName=window.Text(window.SkinName(window.FindSkin(draftSkin)),12,true);
                var choose=window.Button(window.T("디자인 선택","Choose design"),page.ChooseDesign,false);
                var designText=window.Column(window.Text(window.T("디자인","Design"),14),page.designName); var designRow=new Grid{ColumnDefinitions={new ColumnDefinition(),new ColumnDefinition{Width=GridLength.Auto}}};designRow.Children.Add(designText);Grid.SetColumn(choose,1);designRow.Children.Add(choose);
                frame.Children.Add(window.Card(designRow,17));
                // The size slider runs from 24 to 96 px. Changes go through SizeChanged.
                frame.Children.Add(window.Card(window.Row(window.T("크기","Size"),null,window.Slider(draftSize,24,96,page.SizeChanged,"px")),17));
                frame.Children.Add(window.Card(new Grid{Height=105,Children={page.preview}},8));
                frame.Children.Add(window.Text(window.T("이름을 비우면 기본 이름을 사용합니다. 다른 커서는 그대로 유지됩니다.","Leave the name blank to use its default. Your other cursors are preserved."),12,true));
            }else if(step==3){
                var combo=window.Text("Ctrl  +  Alt  +  M",26,false,FontWeights.SemiBold);combo.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;combo.Margin=new Thickness(0,14,0,18);
                // The card's opacity is restored from practiceVisible, so a rebuild keeps the
                // state of the last toggle.
                var chips=window.Column(combo,window.SkinImage(draftSkin,draftSize)); practiceCard=window.Card(chips,20); practiceCard.Opacity=practiceVisible?1:.35; frame.Children.Add(practiceCard);
                // Kept in a field so that DetectShortcut can update the text and colour without a
                // rebuild.
                practiceResult=window.Text(practiced?window.T("좋아요. 단축키를 확인했어요.","Great. Your shortcut was detected."):window.T("단축키를 기다리고 있어요…","Waiting for the shortcut…"),13,!practiced); practiceResult.Margin=new Thickness(0,13,0,16); frame.Children.Add(practiceResult);
                frame.Children.Add(window.Text(window.T("이 단계의 미리보기만 켜거나 끕니다. Windows 전체 단축키로 등록되지 않습니다. 연습을 건너뛰어도 계속할 수 있습니다.","This toggles only the preview in this step. It is not registered as a Windows-wide shortcut. You can skip practice and continue."),12,true));
            }else{
                // Summarises the draft: the display name, the skin name, and the size rounded to
                // whole pixels (for example, 47.6 becomes 48 px). It also shows whether the
                // shortcut was practiced.
                frame.Children.Add(window.Card(window.Row(DisplayName(),window.SkinName(window.FindSkin(draftSkin))+$" · {Math.Round(draftSize)} px",window.SkinImage(draftSkin,58)),20)); frame.Children.Add(window.Card(window.Row(window.T("단축키","Shortcut"),"Ctrl + Alt + M",window.Text(practiced?window.T("연습 완료","Practiced"):window.T("연습 건너뜀","Practice skipped"),12,true)),17));
                // A second chance to change launchAtLogin. Only the final value is saved, by
                // Finish.
                frame.Children.Add(window.Card(window.SetupCheck(window.T("Windows 로그인 시 실행 · 선호도 저장","Launch at Windows sign-in · save preference"),launchAtLogin,value=>launchAtLogin=value),17));
                frame.Children.Add(window.Text(window.T("로그인 시 실행은 선호도만 저장합니다. 실제 자동 실행 등록은 구현되어 있지 않습니다. 아래 시작 버튼을 누르면 커서 설정과 온보딩 완료 상태가 이 기기에 저장됩니다.","Launch at sign-in saves a preference only; startup registration is not implemented. Start saves your cursor settings and onboarding completion on this device."),12,true));
            }
        }
        public void ShowPermissionDetails()=>window.SetupMessage(dialog,window.T("권한 안내","Permission details"),window.T("이 앱은 현재 창의 마우스 움직임만 받아 미리보기를 표시합니다. 관리자 권한, 접근성 권한, 화면 캡처 권한을 요청하거나 허용 상태로 표시하지 않습니다.\n\n실제 시스템 커서 및 앱 간 입력 제어는 별도 네이티브 서비스 연결과 해당 기능에 맞는 권한 흐름이 필요합니다.","The app receives mouse movement only within its own window to display a preview. It does not request or claim administrator, accessibility, or screen-capture permissions.\n\nActual system pointers and cross-app input control require a separate native service and the appropriate permission flow."),false);
        /// <summary>
        /// When Alt is held, WPF reports Key.System and puts the real key in SystemKey, so both
        /// cases are handled. The mask checks only Ctrl and Alt, so Ctrl+Alt+Shift+M also matches.
        /// The shortcut counts only on step 3.
        /// </summary>
        public void DetectShortcut(object sender, System.Windows.Input.KeyEventArgs e){var key=e.Key==Key.System?e.SystemKey:e.Key;
            if(step==3 && key==Key.M && (Keyboard.Modifiers&(ModifierKeys.Control|ModifierKeys.Alt))==(ModifierKeys.Control|ModifierKeys.Alt)){
                practiced=true;practiceVisible=!practiceVisible;
                if(practiceResult!=null){practiceResult.Text=window.T("좋아요. 단축키를 확인했어요.","Great. Your shortcut was detected.");practiceResult.SetResourceReference(TextBlock.ForegroundProperty,"AccentBrush");}
                if(practiceCard!=null)practiceCard.Opacity=practiceVisible?1:.35;
                // Once practiced, the primary button reads Continue, which matches what a rebuild
                // would show.
                if(practiceNext!=null)practiceNext.Content=window.T("계속","Continue");
                // Marks the key as handled so that no other handler processes it.
                e.Handled=true;
            }}
    }

    private sealed partial class FirstCursorPage
    {
        /// <summary>
        /// The name box, preview image and design-name text are created by OnboardingSteps on step
        /// 2 before this page handles any events.
        /// </summary>
        public TextBox name = null!;
        public System.Windows.Controls.Image preview = null!;
        public TextBlock designName = null!;
        public OnboardingSteps onboarding = null!;
        /// <summary>
        /// Created on the first ChooseDesign call and reused after that. It captures this page's
        /// controls.
        /// </summary>
        public Action<Skin>? choose;
        /// <summary>
        /// Copies every edit into the draft. Trimming and the default name are handled later by
        /// DisplayName and Finish.
        /// </summary>
        public void NameChanged(object sender, TextChangedEventArgs e){ onboarding.draftName=name.Text; }
        /// <summary>
        /// Lists every design; each opens ShowSkin over the onboarding dialog in draft mode, and choose
        /// puts the chosen one into the draft, the preview and the design name.
        /// </summary>
        public void ChooseDesign(){ var window=onboarding.window; choose??=skin=>{ onboarding.draftSkin=skin.Id; preview.Source=window.AssetImage(System.IO.Path.Combine("Skins",skin.Id,"default.png")); designName.Text=window.SkinName(skin); };
            // The picker is owned by the onboarding dialog so that it stays in front of it.
            var picker=window.Dialog(window.T("디자인 선택","Choose design"),540); picker.Owner=onboarding.dialog; var wrap=new WrapPanel(); window.DialogBody(picker).Children.Add(wrap);
            // Each tile closes the picker first and then opens the design view over the onboarding
            // dialog. The design view is not opened over the closed picker.
            foreach(var skin in window.store.Skins){ var b=window.Button("",()=>{picker.Close();window.ShowSkin(skin,onboarding.dialog,choose,true);},false); b.Content=window.Column(window.SkinImage(skin.Id,48),window.Text(window.SkinName(skin),12)); b.Width=112; b.Margin=new Thickness(0,0,8,8); wrap.Children.Add(b); }
            // Blocks until the picker closes, whether a tile was chosen or the picker was
            // dismissed.
            picker.ShowDialog(); }
        /// <summary>
        /// Sets both the draft size and the preview's width and height, so a value of 48 gives a
        /// 48×48 preview.
        /// </summary>
        public void SizeChanged(double value){ onboarding.draftSize=value; preview.Width=preview.Height=value; }
    }
}
