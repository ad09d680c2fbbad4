/*
 * Hosts the attended remote-assistance window on Windows. It builds a fixed set of Win32 controls,
 * runs the message loop, and starts a QueuedAttendedSession on a worker task that reports back
 * through the IAssistanceUi methods. Those callbacks do not touch controls directly: they enqueue
 * closures with Post, and the UI thread drains the queue when message 0x8001 arrives. Consent
 * requests park a TaskCompletionSource in answer, which the Allow, Reject and Stop buttons,
 * closing the window, or the session ending then complete. Layout is kept in 96-dpi logical units,
 * and each Arrange scales it by S, collapses hidden rows and sets up vertical scrolling.
 */
using System.Runtime.InteropServices;
using Pelsavel.Core;

namespace Pelsavel.Client.Native;

/// <summary>
/// The constructor stores itself in the static current field, which the shared window procedure
/// uses to route messages, so one instance is expected at a time.
/// </summary>
public sealed class ClientWindow:IAssistanceUi,IDisposable
{
 /// <summary>
 /// Target of the static window procedure. Dispose clears it, and after that every message falls
 /// through to DefWindowProcW.
 /// </summary>
 private static ClientWindow? current;
 /// <summary>
 /// Kept in a static field so the delegate whose function pointer is registered with the window
 /// class stays reachable by the garbage collector.
 /// </summary>
 private static readonly WindowProcedure Callback=Procedure;
 private readonly EndpointConfig config;
 private readonly Func<IDesktopSession> desktopFactory;
 private readonly IFileClipboard? testClipboard;
 /// <summary>
 /// Native handles owned by the window: the main window, the white brush, the logo image with its
 /// stream handle, and the icon.
 /// </summary>
 private readonly nint handle,whiteBrush,logo,logoStream,icon;
 private nint id,password,expiry,status,technician,accept,reject,stop,start,fileStatus,participants;
 private readonly ILocalMousePause localMousePause;
 private CancellationTokenSource? lifetime;
 private Task? running;
 /// <summary>
 /// Pending consent request. Only the request that set it may clear it, so a late cleanup from an
 /// older request does not hide a newer prompt.
 /// </summary>
 private TaskCompletionSource<bool>? answer;
 private DateTimeOffset expires;
 /// <summary>
 /// mouseConsentDisplayed marks the visible prompt as a mouse-pause request. Allow then needs
 /// physical confirmation, and dismissing the prompt must end the consent evidence.
 /// </summary>
 private bool connected,mouseConsentDisplayed;
 private bool consentVisible,fileStatusVisible;
 /// <summary>
 /// Volatile because Post reads it on session threads while the UI thread sets it on close, destroy
 /// or Dispose.
 /// </summary>
 private volatile bool closed;
 private int dpi;
 /// <summary>
 /// Vertical scroll position in physical pixels. Arrange clamps it to the range the content height
 /// allows.
 /// </summary>
 private int scrollOffset;
 /// <summary>
 /// Carries partial wheel deltas between messages so that fine-resolution wheels add up to whole
 /// 120-unit notches.
 /// </summary>
 private int wheelRemainder;
 /// <summary>
 /// Reentrancy guard, because SetScrollInfo and MoveWindow can raise size messages that would call
 /// Arrange again while it is running.
 /// </summary>
 private bool arranging;
 /// <summary>
 /// Closures queued by worker threads and run in order on the UI thread by the 0x8001 handler.
 /// </summary>
 private readonly System.Collections.Concurrent.ConcurrentQueue<Action> actions=new();

 private readonly List<Control> controls=[];
 private readonly List<nint> fonts=[];
 public ClientWindow(EndpointConfig config,Func<IDesktopSession>? desktopFactory=null,IFileClipboard? clipboard=null,ILocalMousePause? mousePause=null)
 {this.config=config;this.desktopFactory=desktopFactory??(static()=>new NativeDesktop());testClipboard=clipboard;localMousePause=mousePause??new NativeMousePause();current=this;SetProcessDpiAwarenessContext(-4);dpi=(int)GetDpiForSystem();whiteBrush=CreateSolidBrush(0xffffff);
  // NativeGraphics decodes the embedded PNG from a byte array and returns an image handle and a
  // stream handle; Dispose passes both back together.
  using(var image=typeof(ClientWindow).Assembly.GetManifestResourceStream("Pelsavel.Logo.png")!){using var bytes=new MemoryStream();image.CopyTo(bytes);(logo,logoStream)=NativeGraphics.LoadImage(bytes.ToArray());}icon=LoadBrandIcon();
  var cls=new WNDCLASS{Size=(uint)Marshal.SizeOf<WNDCLASS>(),Procedure=Marshal.GetFunctionPointerForDelegate(Callback),Instance=GetModuleHandleW(null),Cursor=LoadCursorW(0,32512),Background=whiteBrush,ClassName="PelsavelAttendedClient",Icon=icon,SmallIcon=icon};if(RegisterClassExW(ref cls)==0)throw new InvalidOperationException("Impossibile creare l'interfaccia Windows.");
  // Reads the desktop work area (SPI_GETWORKAREA) and keeps a 1024x768 logical rectangle if the
  // call leaves it untouched. It then centers a window no larger than that area, using an
  // overlapped style with a vertical scroll bar.
  var work=new RECT{Right=S(1024),Bottom=S(768)};SystemParametersInfoW(0x0030,0,ref work,0);int width=Math.Min(S(580),work.Right-work.Left),height=Math.Min(S(650),work.Bottom-work.Top);handle=CreateWindowExW(0,cls.ClassName,"Assistenza remota Pelsavel",0xef0000,work.Left+(work.Right-work.Left-width)/2,work.Top+(work.Bottom-work.Top-height)/2,width,height,0,0,cls.Instance,0);if(handle==0)throw new InvalidOperationException("Impossibile aprire il programma.");
  // Every Add call uses logical coordinates for content 540 units wide. Placement decides how
  // Arrange stretches or shifts each control when the window is wider.
  Add("STATIC","Numero verde\r\n800 000 000",366,26,150,40,14,true,0,false,Placement.Right);
  Add("STATIC","Assistenza remota Pelsavel",24,86,492,30,23,true);Add("STATIC","1. Lascia aperta questa finestra.\r\n2. Attendi il tecnico e autorizza la sua richiesta.",24,128,492,44,14,false,0,false,Placement.Full);
  Add("STATIC","STATO DEL COLLEGAMENTO",24,194,492,20,11,true);status=Add("STATIC","Connessione al server…",24,221,492,54,15,true,0,false,Placement.Full);Add("STATIC","Accesso con codici · solo se richiesto dal tecnico",24,294,492,24,12);
  Add("STATIC","Il tuo ID",24,326,234,20,12,false,0,false,Placement.LeftHalf);Add("STATIC","Password temporanea",282,326,234,20,12, placement:Placement.RightHalf);
  // The ID and password are read-only edit boxes, so the user can select and copy them.
  id=Add("EDIT","",24,352,234,44,25,true,0,true,Placement.LeftHalf);password=Add("EDIT","",282,352,234,44,25,true,0,true,Placement.RightHalf);
  expiry=Add("STATIC","",24,404,492,22,11);technician=Add("STATIC","",24,446,492,42,14,true);
  // These consent rows occupy the band from 446 to 538. While they are hidden, ContentY lifts
  // every control at Y 550 or below by 112 units.
  accept=Add("BUTTON","Permetti accesso",24,496,350,42,12,command:101,placement:Placement.WideAction);reject=Add("BUTTON","Rifiuta",388,496,128,42,12,false,102,false,Placement.Right);
  participants=Add("STATIC","Nessun tecnico collegato",24,550,492,40,12,true,0,false,Placement.Full);
  // Starts hidden. Its 44-unit band is the shift ContentY applies to rows from Y 638 down while it
  // is hidden.
  fileStatus=Add("STATIC","",24,594,492,32,11,false,0,false,Placement.Full);
  stop=Add("BUTTON","Termina assistenza",24,638,234,42,13,false,103,false,Placement.LeftHalf);start=Add("BUTTON","Nuova assistenza",282,638,234,42,13,false,104,false,Placement.RightHalf);
  // Placement.Fixed keeps the licenses button at its logical position and width whatever the
  // window width.
  Add("STATIC","Schermo, controllo e file soltanto con il tuo consenso.\r\nPer terminare tutti i collegamenti puoi chiudere la finestra.",24,690,492,32,11);Add("BUTTON","Informazioni e licenze",24,728,185,24,11,false,105,false,Placement.Fixed);Add("STATIC","Versione "+typeof(ClientWindow).Assembly.GetName().Version!.ToString(3),390,732,126,20,11,false,0,false,Placement.Right);
  // The consent rows, Start and the file status start hidden, so the first Arrange already uses
  // the collapsed content height.
  ShowConsent(false);ShowWindow(start,0);ShowWindow(fileStatus,0);
  // Timer 1 fires each second to refresh the expiry line, and WM_DESTROY kills it.
  SetTimer(handle,1,1000,0);Layout();}
 [DllImport("user32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern ushort RegisterClassExW(ref WNDCLASS cls);
 [DllImport("user32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern nint CreateWindowExW(uint extended,string cls,string text,uint style,int x,int y,int width,int height,nint parent,nint menu,nint instance,nint data);
 [DllImport("user32.dll")] private static extern nint DefWindowProcW(nint window,uint message,nint wparam,nint lparam);
 [DllImport("user32.dll")] private static extern int GetMessageW(out MESSAGE message,nint window,uint min,uint max);
 /// <summary>
 /// ContentY gives a control's logical Y after hidden sections collapse: a control at 638, with
 /// consent and file status both hidden, lands at 638-112-44 = 482. S scales logical units to
 /// pixels with rounding, so S(12) at 120 dpi is 15.
 /// </summary>
 [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MESSAGE message);private int ContentY(Control control)=>control.Y-(!consentVisible&&control.Y>=550?112:0)-(!fileStatusVisible&&control.Y>=638?44:0);private int S(int value)=>(int)Math.Round(value*dpi/96.0);private static nint LoadBrandIcon()
 {using var stream=typeof(ClientWindow).Assembly.GetManifestResourceStream("Pelsavel.Icon.ico")!;
  using var memory=new MemoryStream();stream.CopyTo(memory);var bytes=memory.ToArray();
  // Parses the ICO directory: the image count sits at byte 4, and the 16-byte entries start at
  // byte 6, each beginning with its width. It takes the first 32-pixel-wide entry, or else the
  // first entry. That entry's size and offset fields, at +8 and +12, slice out the image passed to
  // CreateIconFromResourceEx with the required format version 0x00030000.
  var count=BitConverter.ToUInt16(bytes,4);int selected=6;
  for(int i=0;i<count;i++)if(bytes[6+i*16]==32){selected=6+i*16;break;}
  int size=BitConverter.ToInt32(bytes,selected+8),offset=BitConverter.ToInt32(bytes,selected+12);
  var payload=bytes.AsSpan(offset,size);
  return CreateIconFromResourceEx(payload.ToArray(),(uint)size,true,0x00030000,32,32,0);
 }
 private nint Add(string kind,string text,int x,int y,int width,int height,int size,bool bold=false,int command=0,bool readOnly=false,Placement placement=Placement.Full)
 {uint style=0x50000000;if(kind=="BUTTON")style|=0x10000;if(kind=="EDIT")style|=0x810080u|(readOnly?0x800u:0u);
  // The command number becomes the child ID, which returns in the low word of WM_COMMAND. Labels
  // pass 0, which Command ignores.
  var control=CreateWindowExW(0,kind,text,style,S(x),S(y),S(width),S(height),handle,command,GetModuleHandleW(null),0);if(control==0)throw new InvalidOperationException("Controllo Windows non disponibile.");
  // Stores the logical geometry rather than pixels, so Layout and Arrange can rescale after a DPI
  // change.
  controls.Add(new Control(control,x,y,width,height,size,bold,placement));return control;}
 private void Layout()
 {var old=fonts.ToArray();fonts.Clear();foreach(var control in controls){var font=CreateFontW(-S(control.Size),0,0,0,control.Bold?600:400,0,0,0,1,0,0,5,0,"Segoe UI");fonts.Add(font);SendMessageW(control.Handle,0x0030,font,1);}
  foreach(var font in old)DeleteObject(font);Arrange();}
 [DllImport("user32.dll")] private static extern nint DispatchMessageW(ref MESSAGE message);
 [DllImport("user32.dll",SetLastError=true)] private static extern bool IsDialogMessageW(nint window,ref MESSAGE message);
 [DllImport("user32.dll")] private static extern bool ShowWindow(nint window,int show);[DllImport("user32.dll")] private static extern bool UpdateWindow(nint window);
 [DllImport("user32.dll")] private static extern bool MoveWindow(nint window,int x,int y,int width,int height,bool repaint);
 [DllImport("user32.dll")] private static extern bool SetWindowPos(nint window,nint after,int x,int y,int width,int height,uint flags);
 [DllImport("user32.dll")] private static extern bool SetProcessDpiAwarenessContext(nint context);
 [DllImport("user32.dll")] private static extern uint GetDpiForSystem();
 [DllImport("user32.dll")] private static extern nint SendMessageW(nint window,uint message,nint wparam,nint lparam);
 [DllImport("user32.dll",SetLastError=true)] private static extern bool PostMessageW(nint window,uint message,nint wparam,nint lparam);
 [DllImport("user32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern bool SetWindowTextW(nint window,string text);
 [DllImport("user32.dll")] private static extern bool EnableWindow(nint window,bool enable);
 [DllImport("user32.dll")] private static extern bool DestroyWindow(nint window);
 [DllImport("user32.dll")] private static extern void PostQuitMessage(int code);
 [DllImport("user32.dll")] private static extern nuint SetTimer(nint window,nuint id,uint interval,nint callback);
 [DllImport("user32.dll")] private static extern bool KillTimer(nint window,nuint id);
 [DllImport("user32.dll")] private static extern nint BeginPaint(nint window,out PAINT paint);
 [DllImport("user32.dll")] private static extern bool EndPaint(nint window,ref PAINT paint);
 [DllImport("user32.dll")] private static extern bool InvalidateRect(nint window,nint rect,bool erase);
 [DllImport("user32.dll")] private static extern bool GetClientRect(nint window,out RECT rect);
 [DllImport("user32.dll")] private static extern nint GetFocus();
 [DllImport("user32.dll")] private static extern nint SetFocus(nint window);
 [DllImport("user32.dll")] private static extern int SetScrollInfo(nint window,int bar,ref SCROLLINFO info,bool redraw);
 [DllImport("user32.dll")] private static extern bool GetScrollInfo(nint window,int bar,ref SCROLLINFO info);
 [DllImport("user32.dll")] private static extern bool SystemParametersInfoW(uint action,uint parameter,ref RECT value,uint flags);
 [DllImport("user32.dll")] private static extern int FillRect(nint dc,ref RECT rect,nint brush);
 [DllImport("user32.dll")] private static extern nint LoadCursorW(nint instance,nint name);
 [DllImport("user32.dll")] private static extern nint CreateIconFromResourceEx(byte[] bits,uint size,bool icon,uint version,int width,int height,uint flags);
 [DllImport("user32.dll")] private static extern bool DestroyIcon(nint icon);
 [DllImport("user32.dll",CharSet=CharSet.Unicode)] private static extern int MessageBoxW(nint window,string text,string caption,uint type);
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode)] private static extern nint GetModuleHandleW(string? name);
 [DllImport("gdi32.dll",CharSet=CharSet.Unicode)] private static extern nint CreateFontW(int height,int width,int escapement,int orientation,int weight,uint italic,uint underline,uint strikeout,uint charset,uint output,uint clip,uint quality,uint pitch,string name);
 [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint value);
 [DllImport("gdi32.dll")] private static extern nint CreateSolidBrush(uint color);
 [DllImport("gdi32.dll")] private static extern uint SetTextColor(nint dc,uint color);
 [DllImport("gdi32.dll")] private static extern uint SetBkColor(nint dc,uint color);
 private void Arrange()
 {if(arranging||handle==0)return;arranging=true;try{GetClientRect(handle,out var client);int viewport=client.Bottom-client.Top;int logicalHeight=S(758-(consentVisible?0:112)-(fileStatusVisible?0:44));scrollOffset=Math.Clamp(scrollOffset,0,Math.Max(0,logicalHeight-viewport));var si=new SCROLLINFO{Size=(uint)Marshal.SizeOf<SCROLLINFO>(),Mask=0x7,Max=logicalHeight-1,Page=(uint)Math.Max(0,viewport),Position=scrollOffset};SetScrollInfo(handle,1,ref si,true);GetClientRect(handle,out client);int logicalWidth=(int)Math.Round(client.Right*96.0/dpi);int extra=logicalWidth-540;foreach(var control in controls){int x=control.X,width=control.Width;switch(control.Placement){case Placement.Full:case Placement.WideAction:width+=extra;break;case Placement.LeftHalf:width+=extra/2;break;case Placement.RightHalf:x+=extra/2;width+=extra-extra/2;break;case Placement.Right:x+=extra;break;}MoveWindow(control.Handle,S(x),S(ContentY(control))-scrollOffset,S(Math.Max(32,width)),S(control.Height),true);}InvalidateRect(handle,0,true);}finally{arranging=false;}}
 /// <summary>
 /// Arrange clamps the position, so callers may pass values past either end.
 /// </summary>
 private void ScrollTo(int position){scrollOffset=position;Arrange();}
 /// <summary>
 /// Scrolls just enough to show the focused control plus a 12-unit margin. Focus outside the listed
 /// controls leaves the view as it is.
 /// </summary>
 private void EnsureFocusVisible(){var focus=controls.FirstOrDefault(c=>c.Handle==GetFocus());if(focus==null)return;GetClientRect(handle,out var client);int top=S(ContentY(focus)),bottom=top+S(focus.Height);if(top<scrollOffset)ScrollTo(top-S(12));else if(bottom>scrollOffset+client.Bottom)ScrollTo(bottom-client.Bottom+S(12));}
 /// <summary>
 /// Queues the closure and posts WM_APP+1 to wake the UI thread. Once closed is set, closures are
 /// dropped, so late callbacks do nothing.
 /// </summary>
 private void Post(Action action){if(closed)return;actions.Enqueue(action);PostMessageW(handle,0x8001,0,0);}
 private void Start()
 {if(lifetime!=null||closed)return;lifetime=new();var life=lifetime;connected=false;expires=default;SetWindowTextW(id,"");SetWindowTextW(password,"");SetWindowTextW(fileStatus,"");fileStatusVisible=false;ShowWindow(fileStatus,0);Arrange();SetWindowTextW(status,"Connessione al server...");ShowWindow(start,0);EnableWindow(stop,true);
  // Errors become the status line: the ended text after a cancel, an InvalidOperationException's
  // own message, or a generic unreachable-server text. The posted cleanup resets the prompt and
  // codes and shows Start, then nulls lifetime, which lets the next Start proceed.
  running=Task.Run(async()=>{try{await new QueuedAttendedSession(config,desktopFactory,this).Run(life.Token);}catch(Exception error){Status(life.IsCancellationRequested?"Assistenza terminata.":error is InvalidOperationException?error.Message:"Collegamento terminato o server non raggiungibile. Avvia una nuova assistenza.");}finally{Post(()=>{ShowConsent(false);connected=false;expires=default;SetWindowTextW(id,"");SetWindowTextW(password,"");EnableWindow(stop,false);ShowWindow(start,5);lifetime=null;life.Dispose();});}});
 }
 /// <summary>
 /// The ID is grouped in threes, so 123456789 shows as "123 456 789". The password splits after
 /// four characters, so 12345678 shows as "1234 5678"; the code needs at least four characters.
 /// </summary>
 public void Registered(string sessionId,string code,DateTimeOffset deadline)=>Post(()=>{connected=false;SetWindowTextW(id,string.Join(" ",sessionId.Chunk(3).Select(c=>new string(c))));SetWindowTextW(password,code[..4]+" "+code[4..]);expires=deadline;});
 public void Status(string message)=>Post(()=>SetWindowTextW(status,message));
 /// <summary>
 /// Without an injected clipboard, each read creates a new WindowsFileClipboard bound to the main
 /// window.
 /// </summary>
 public IFileClipboard Clipboard=>testClipboard??new WindowsFileClipboard(handle);
 public ILocalMousePause LocalMousePause=>localMousePause;
 /// <summary>
 /// An empty or whitespace message hides the row, and Arrange then lifts the controls below it by
 /// 44 units.
 /// </summary>
 public void ClipboardStatus(string message)=>Post(()=>{SetWindowTextW(fileStatus,message);fileStatusVisible=!string.IsNullOrWhiteSpace(message);ShowWindow(fileStatus,fileStatusVisible?5:0);Arrange();});
 /// <summary>
 /// Once connected is set, the timer shows an authorized-session line instead of the countdown.
 /// </summary>
 public void Connected(string name)=>Post(()=>{connected=true;SetWindowTextW(password,"Utilizzata");SetWindowTextW(status,"Assistenza attiva con "+name);});
 public void Participants(SupportParticipant[] roster)=>Post(()=>SetWindowTextW(participants,roster.Length==0?"Nessun tecnico collegato":string.Join("\r\n",roster.Select(p=>p.DisplayName+(p.ControlsInput?" — controllo":" — visualizzazione")))));
 /// <summary>
 /// Only the paused, released, denied and unavailable states change the status; any other value is
 /// ignored.
 /// </summary>
 public void MousePauseState(string state)=>Post(()=>{if(state=="paused")SetWindowTextW(status,"Mouse locale in pausa per massimo 60 secondi. Premi ESC per ripristinarlo; la tastiera resta attiva.");else if(state is "released" or "denied" or "unavailable")SetWindowTextW(status,state=="denied"?"Pausa mouse rifiutata. Il tuo mouse resta attivo.":"Il tuo mouse è attivo.");});
 public Task<bool> Consent(string name,bool resume,CancellationToken ct)=>AskConsent(name,resume,false,ct);
 public Task<bool> ConsentManaged(string name,CancellationToken ct)=>AskConsent(name,false,false,ct,managed:true);
 /// <summary>
 /// Runs shutdown.exe from the system directory for an immediate restart and waits for it. A null
 /// process or a nonzero exit code throws.
 /// </summary>
 public async Task RestartWindows(){var psi=new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"shutdown.exe")){UseShellExecute=false,CreateNoWindow=true};foreach(var x in new[]{"/r","/t","0"})psi.ArgumentList.Add(x);using var process=System.Diagnostics.Process.Start(psi)??throw new InvalidOperationException();await process.WaitForExitAsync();if(process.ExitCode!=0)throw new InvalidOperationException("Windows ha rifiutato il riavvio.");}
 public Task<bool> ConsentMousePause(string name,CancellationToken ct)=>AskConsent(name,false,true,ct);
 private async Task<bool> AskConsent(string name,bool resume,bool mousePause,CancellationToken ct,bool managed=false)
 {var response=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);using var registration=ct.Register(()=>response.TrySetResult(false));Post(()=>{if(ct.IsCancellationRequested)return;answer=response;mouseConsentDisplayed=mousePause;if(mousePause)(localMousePause as ILocalConsentEvidence)?.BeginConsent();SetWindowTextW(accept,mousePause?"Permetti pausa mouse (60 secondi)":"Permetti accesso");SetWindowTextW(technician,mousePause?name+" chiede di mettere in pausa il tuo mouse.":resume?"Riprendere l'assistenza con "+name+"?":name+" richiede assistenza");SetWindowTextW(status,mousePause?"La tastiera resta attiva. Premi ESC per ripristinare il mouse in qualsiasi momento.":resume?"Assistenza sospesa. Conferma per riprendere.":"Collegamento verificato. Attendo il tuo consenso.");if(managed){SetWindowTextW(status,"Il tecnico potrà riavviare il PC e continuare dalla schermata di accesso durante questo intervento.");SetWindowTextW(accept,"Permetti assistenza e riavvio");}ShowConsent(true);});try{return await response.Task;}finally{Post(()=>{if(answer==response){answer=null;if(mouseConsentDisplayed)(localMousePause as ILocalConsentEvidence)?.EndConsent();mouseConsentDisplayed=false;ShowConsent(false);}});}}
 private void ShowConsent(bool show)
 {consentVisible=show;ShowWindow(technician,show?5:0);ShowWindow(accept,show?5:0);ShowWindow(reject,show?5:0);
  Arrange();if(show){SetFocus(reject);EnsureFocusVisible();}
 }
 private void Command(int command){
  // Allow counts for a mouse-pause prompt only when the pause object implements
  // ILocalConsentEvidence and confirms physical consent. Otherwise the click is ignored and the
  // request stays pending.
  if(command==101){if(!mouseConsentDisplayed||localMousePause is ILocalConsentEvidence evidence&&evidence.ConfirmPhysicalConsent())answer?.TrySetResult(true);}
  else if(command==102)answer?.TrySetResult(false);else if(command==103){localMousePause.Resume();lifetime?.Cancel();answer?.TrySetResult(false);}else if(command==104)Start();else if(command==105)ShowLicenses();}
 /// <summary>
 /// Writes the embedded notices to a uniquely named temp file, opens it in Notepad and deletes it
 /// after Notepad exits. Errors while waiting or deleting are swallowed.
 /// </summary>
 private void ShowLicenses(){using var stream=typeof(ClientWindow).Assembly.GetManifestResourceStream("Pelsavel.Notices.txt")!;using var reader=new StreamReader(stream);var path=Path.Combine(Path.GetTempPath(),"Pelsavel-licenze-"+Guid.NewGuid().ToString("N")+".txt");File.WriteAllText(path,reader.ReadToEnd());var process=System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("notepad.exe"){Arguments="\""+path+"\"",UseShellExecute=true});if(process!=null)Task.Run(async()=>{try{await process.WaitForExitAsync();File.Delete(path);}catch(Exception){}finally{process.Dispose();}});}
 private nint Message(uint message,nint wparam,nint lparam)
 {switch(message)
  {case 5:Arrange();return 0;case 36:var mm=Marshal.PtrToStructure<MINMAXINFO>(lparam);mm.MinTrack.X=S(520);mm.MinTrack.Y=S(360);Marshal.StructureToPtr(mm,lparam,false);return 0;
   // WM_VSCROLL: line steps move 32 units, page steps move one page, thumb track and release jump
   // to the track position, and top and bottom go to the ends.
   case 277:var si=new SCROLLINFO{Size=(uint)Marshal.SizeOf<SCROLLINFO>(),Mask=0x17};GetScrollInfo(handle,1,ref si);switch(wparam&0xffff){case 0:ScrollTo(scrollOffset-S(32));break;case 1:ScrollTo(scrollOffset+S(32));break;case 2:ScrollTo(scrollOffset-(int)si.Page);break;case 3:ScrollTo(scrollOffset+(int)si.Page);break;case 4:case 5:ScrollTo(si.Track);break;case 6:ScrollTo(0);break;case 7:ScrollTo(si.Max);break;default:ScrollTo(scrollOffset);break;}return 0;
   // WM_MOUSEWHEEL carries the signed delta in its high word. Two deltas of 60 make one notch and
   // scroll up 72 units, while -120 scrolls down. The remainder keeps its sign because % truncates
   // toward zero.
   case 522:wheelRemainder+=(short)(wparam>>16);int notches=wheelRemainder/120;wheelRemainder%=120;if(notches!=0)ScrollTo(scrollOffset-notches*S(72));return 0;
   // WM_TIMER rounds minutes up, so 90 seconds left shows 2. A passed or unset deadline clears the
   // line.
   case 0x8001:while(actions.TryDequeue(out var action))action();return 0;case 0x0111:Command((int)(wparam&0xffff));return 0;case 0x0113:SetWindowTextW(expiry,connected?"Sessione autorizzata in corso":expires>DateTimeOffset.UtcNow?"Dati validi per "+Math.Ceiling((expires-DateTimeOffset.UtcNow).TotalMinutes)+" minuti":"");return 0;
   // WM_PAINT draws only the logo, shifted by scrollOffset so it scrolls with the controls; the
   // class brush paints the background.
   case 0x000f:var painting=BeginPaint(handle,out var paint);try{if(logo!=0)NativeGraphics.Draw(painting,logo,S(24),S(22)-scrollOffset,S(230),S(42));}finally{EndPaint(handle,ref paint);}return 0;
   // WM_PRINTCLIENT fills the given DC white and draws the logo, as the normal erase and paint
   // would.
   case 792:GetClientRect(handle,out var rect);FillRect(wparam,ref rect,whiteBrush);if(logo!=0)NativeGraphics.Draw(wparam,logo,S(24),S(22)-scrollOffset,S(230),S(42));return 0;
   // WM_CTLCOLOREDIT and WM_CTLCOLORSTATIC give edits and labels one text color on white and
   // return the window's white brush.
   case 307:case 312:SetTextColor(wparam,0x7e4714);SetBkColor(wparam,0xffffff);return whiteBrush;
   // WM_DPICHANGED carries the new DPI in its low word. The window takes the suggested rectangle
   // without changing Z order or activation, and Layout then rebuilds the fonts and positions.
   case 736:dpi=(int)(wparam&0xffff);var suggested=Marshal.PtrToStructure<RECT>(lparam);SetWindowPos(handle,0,suggested.Left,suggested.Top,suggested.Right-suggested.Left,suggested.Bottom-suggested.Top,0x14u);Layout();return 0;
   // WM_QUERYENDSESSION allows logoff, and a true WM_ENDSESSION ends the session like Stop.
   // WM_CLOSE sets closed before destroying the window; WM_DESTROY stops the timer and ends Run's
   // loop.
   case 0x0011:return 1;case 0x0016:if(wparam!=0){localMousePause.Resume();lifetime?.Cancel();answer?.TrySetResult(false);}return 0;case 0x0010:closed=true;localMousePause.Resume();lifetime?.Cancel();answer?.TrySetResult(false);DestroyWindow(handle);return 0;case 0x0002:closed=true;KillTimer(handle,1);PostQuitMessage(0);return 0;default:return DefWindowProcW(handle,message,wparam,lparam);}
 }
 private static nint Procedure(nint window,uint message,nint wparam,nint lparam)
 {try{return current is{} instance&&instance.handle==window?instance.Message(message,wparam,lparam):DefWindowProcW(window,message,wparam,lparam);}catch(Exception){current?.lifetime?.Cancel();return DefWindowProcW(window,message,wparam,lparam);}}
 /// <summary>
 /// Shows an error-icon message box with no owner, so it also works before any window exists.
 /// </summary>
 public static void Error(string text)=>MessageBoxW(0,text,"Assistenza remota Pelsavel",0x10);
 /// <summary>
 /// Clearing current stops the window procedure from routing further messages to this instance.
 /// </summary>
 public void Dispose(){closed=true;localMousePause.Dispose();lifetime?.Dispose();foreach(var font in fonts)DeleteObject(font);NativeGraphics.DisposeImage(logo,logoStream);DeleteObject(whiteBrush);if(icon!=0)DestroyIcon(icon);current=null;}
 /// <summary>
 /// IsDialogMessageW handles Tab navigation, and after a key press the newly focused control is
 /// scrolled into view; other messages, such as the wheel or the scroll bar, leave the view where
 /// the user put it. After the loop ends, the session task gets up to three seconds to finish.
 /// </summary>
 public void Run(){ShowWindow(handle,5);UpdateWindow(handle);Start();while(GetMessageW(out var message,0,0,0)>0)if(!IsDialogMessageW(handle,ref message)){TranslateMessage(ref message);DispatchMessageW(ref message);}else if(message.Id==0x0100)EnsureFocusVisible();try{running?.Wait(TimeSpan.FromSeconds(3));}catch(Exception){}}

 /// <summary>
 /// Logical geometry and font size of one child control, in 96-dpi units.
 /// </summary>
 private sealed record Control(nint Handle,int X,int Y,int Width,int Height,int Size,bool Bold,Placement Placement);
 /// <summary>
 /// Fixed matches no case in Arrange, so it keeps its logical position and width.
 /// </summary>
 private enum Placement{Full,LeftHalf,RightHalf,Right,WideAction,Fixed}
 /// <summary>
 /// Mirrors the WNDCLASSEXW field order expected by RegisterClassExW; Size must hold the marshaled
 /// size.
 /// </summary>
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] private struct WNDCLASS
 {public uint Size,Style;public nint Procedure;public int ClassExtra,WindowExtra;public nint Instance,Icon,Cursor,Background;public string? MenuName,ClassName;public nint SmallIcon;}
 [StructLayout(LayoutKind.Sequential)] private struct MESSAGE{public nint Window;public uint Id;public nint WParam,LParam;public uint Time;public int X,Y;public uint Private;}
 [StructLayout(LayoutKind.Sequential)] private struct PAINT{public nint DC;public int Erase;public RECT Rect;public int Restore,Incremental;[MarshalAs(UnmanagedType.ByValArray,SizeConst=32)]public byte[]Reserved;}private struct RECT{public int Left,Top,Right,Bottom;}private struct POINT{public int X,Y;}
 /// <summary>
 /// Only MinTrack is changed; the whole structure is read and written back.
 /// </summary>
 [StructLayout(LayoutKind.Sequential)]private struct MINMAXINFO{public POINT Reserved,MaxSize,MaxPosition,MinTrack,MaxTrack;}
 /// <summary>
 /// Mask chooses which fields GetScrollInfo and SetScrollInfo use; 0x17 adds the track position.
 /// </summary>
 [StructLayout(LayoutKind.Sequential)] private struct SCROLLINFO{public uint Size,Mask;public int Min,Max;public uint Page;public int Position,Track;}
 [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate nint WindowProcedure(nint window,uint message,nint wparam,nint lparam);
}
