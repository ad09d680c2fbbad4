/*
 * Reads and writes the Windows clipboard through user32, shell32 and kernel32 calls. File lists
 * use the CF_HDROP format (15), and text uses CF_UNICODETEXT (13). Each write also stores a
 * registered marker format, so a later read reports whether content was placed by this class; file
 * writes add a Preferred DropEffect of 1, meaning copy. Memory comes from movable global blocks,
 * and once SetClipboardData accepts a block the local handle is zeroed so the finally blocks free
 * only blocks the clipboard did not take. Writes retry opening the clipboard up to 10 times, 20 ms
 * apart.
 */
using System.Runtime.InteropServices;
using System.Text;
namespace Pelsavel.Core;
/// <summary>Direct Windows file-list clipboard. No temporary files are written.</summary>
public sealed class WindowsFileClipboard(IntPtr owner):ITextClipboard
{
 static readonly uint Marker=RegisterClipboardFormatW("Pelsavel.Assistenza.FileClipboard.v1");
 static readonly uint DropEffect=RegisterClipboardFormatW("Preferred DropEffect");
 [DllImport("user32.dll")]
 private static extern bool OpenClipboard(IntPtr window);
 [DllImport("user32.dll")]
 private static extern bool CloseClipboard();
 [DllImport("user32.dll")]
 private static extern bool EmptyClipboard();
 [DllImport("user32.dll")]
 private static extern bool IsClipboardFormatAvailable(uint format);
 [DllImport("user32.dll")]
 private static extern uint GetClipboardSequenceNumber();
 [DllImport("user32.dll")]
 private static extern IntPtr GetClipboardData(uint format);
 [DllImport("user32.dll")]
 private static extern IntPtr SetClipboardData(uint format,IntPtr data);
 [DllImport("user32.dll",CharSet=CharSet.Unicode)]
 private static extern uint RegisterClipboardFormatW(string name);
 [DllImport("shell32.dll",CharSet=CharSet.Unicode)]
 private static extern uint DragQueryFileW(IntPtr drop,uint index,StringBuilder? path,uint size);
 [DllImport("kernel32.dll")]
 private static extern IntPtr GlobalAlloc(uint flags,nuint bytes);
 [DllImport("kernel32.dll")]
 private static extern IntPtr GlobalLock(IntPtr memory);
 [DllImport("kernel32.dll")]
 private static extern nuint GlobalSize(IntPtr memory);
 [DllImport("kernel32.dll")]
 private static extern bool GlobalUnlock(IntPtr memory);
 [DllImport("kernel32.dll")]
 private static extern IntPtr GlobalFree(IntPtr memory);
 /// <summary>
 /// The snapshot records this number so callers can tell whether the clipboard changed since.
 /// </summary>
 public uint Sequence=>GetClipboardSequenceNumber();
 public FileClipboardSnapshot? ReadFiles()
 {
  // Returns null when another window holds the clipboard open.
  if(!OpenClipboard(owner))return null;
  try
  {
   var sequence=Sequence;
   // Without a file list, returns no paths, the marker flag, and any text.
   if(!IsClipboardFormatAvailable(15))return new FileClipboardSnapshot(sequence,[],IsClipboardFormatAvailable(Marker),ReadText());
   var drop=GetClipboardData(15);if(drop==0)return new FileClipboardSnapshot(sequence,[],false,null);
   // Index uint.MaxValue asks for the file count; zero or more than 100 files throws.
   var count=DragQueryFileW(drop,uint.MaxValue,null,0);
   if(count>100||count==0)throw new InvalidOperationException("Copia file: selezionare al massimo 100 file.");
   var paths=new string[(int)count];
   for(uint index=0;index<count;index++)
   {
    // A null buffer returns the path length without its terminator; lengths above 32,767 are
    // rejected.
    var characters=DragQueryFileW(drop,index,null,0);
    if(characters>32767||characters==0)throw new InvalidOperationException("Percorso negli appunti non valido.");
    var path=new StringBuilder((int)characters+1);
    // A different length on the second query means the clipboard changed between calls.
    if(DragQueryFileW(drop,index,path,characters+1u)!=characters)throw new IOException("Appunti modificati durante la lettura.");
    paths[index]=path.ToString();
   }
   return new FileClipboardSnapshot(sequence,paths,IsClipboardFormatAvailable(Marker),null);
  }
  finally{CloseClipboard();}
 }
 static string? ReadText()
 {
  if(!IsClipboardFormatAvailable(13))return null;
  var handle=GetClipboardData(13);if(handle==0)throw new IOException("Appunti occupati. Riprovare.");
  // GlobalSize is in bytes, halved to UTF-16 characters and capped at 16,385, room for 16,384
  // characters plus the terminator; a 20-byte block gives 10 characters.
  var characters=(int)Math.Min(GlobalSize(handle)/2,16385);
  var pointer=GlobalLock(handle);if(pointer==0)throw new IOException("Testo negli appunti non disponibile.");
  try
  {
   var buffer=new char[characters];Marshal.Copy(pointer,buffer,0,characters);
   // No terminator within that window means the text is too long or unterminated, so it throws.
   var end=Array.IndexOf(buffer,'\0');
   if(end<0)throw new InvalidDataException("Testo negli appunti non terminato o superiore a 16.384 caratteri.");
   var text=new string(buffer,0,end);TextClipboard.Validate(text);return text;
  }
  finally{_=GlobalUnlock(handle);}
 }
 public bool TrySetText(string text)
 {
  TextClipboard.Validate(text);
  if(owner==0)return false;
  // Text is stored with its terminator; the marker holds the 4-byte value 1.
  var textHandle=Allocate(Encoding.Unicode.GetBytes(text+'\0'));nint marker=0;
  try
  {
   marker=Allocate(BitConverter.GetBytes(1));
   for(var attempt=0;attempt<10;attempt++)
   {
    if(!OpenClipboard(owner)){Thread.Sleep(20);continue;}
    try
    {
     if(!EmptyClipboard())return false;
     if(SetClipboardData(13,textHandle)==0)return false;
     // The clipboard now owns the block; zeroing stops the finally from freeing it.
     textHandle=0;
     // If the marker cannot be set, the clipboard is emptied so the text is not left without its
     // marker.
     if(SetClipboardData(Marker,marker)==0){EmptyClipboard();return false;}
     marker=0;return true;
    }
    finally{CloseClipboard();}
   }
   return false;
  }
  finally{if(textHandle!=0)GlobalFree(textHandle);if(marker!=0)GlobalFree(marker);}
 }
 public bool TrySetFiles(string[] paths)
 {
  if(owner==0||paths.Length<1||paths.Length>100)return false;
  var list=Encoding.Unicode.GetBytes(string.Join('\0',paths)+"\0\0");
  // A 20-byte DROPFILES header: list offset 20 at byte 0, wide-character flag 1 at byte 16, then
  // the list. For paths "a" and "b" the list is "a\0b\0\0", 10 bytes, 30 bytes in total.
  var dropFiles=new byte[20+list.Length];BitConverter.GetBytes(20).CopyTo(dropFiles,0);BitConverter.GetBytes(1).CopyTo(dropFiles,16);list.CopyTo(dropFiles,20);
  var drop=Allocate(dropFiles);nint effect=0;nint marker=0;
  try
  {
   effect=Allocate(BitConverter.GetBytes(1));
   marker=Allocate(BitConverter.GetBytes(1));
   for(var attempt=0;attempt<10;attempt++)
   {
    if(!OpenClipboard(owner)){Thread.Sleep(20);continue;}
    try
    {
     if(!EmptyClipboard())return false;
     if(SetClipboardData(15,drop)==0)return false;
     drop=0;
     if(SetClipboardData(DropEffect,effect)==0){EmptyClipboard();return false;}
     effect=0;
     if(SetClipboardData(Marker,marker)==0){EmptyClipboard();return false;}
     marker=0;
     return true;
    }
    finally{CloseClipboard();}
   }
   return false;
  }
  finally{if(drop!=0)GlobalFree(drop);if(effect!=0)GlobalFree(effect);if(marker!=0)GlobalFree(marker);}
 }
 static IntPtr Allocate(byte[] bytes)
 {
  // Flag 0x0002 makes the block movable, which the clipboard requires.
  var memory=GlobalAlloc(0x0002,(nuint)bytes.Length);
  if(memory==0)throw new OutOfMemoryException();
  var pointer=GlobalLock(memory);
  if(pointer==0){GlobalFree(memory);throw new IOException("Memoria appunti non disponibile.");}
  try{Marshal.Copy(bytes,0,pointer,bytes.Length);}
  finally{GlobalUnlock(memory);}
  return memory;
 }
}
