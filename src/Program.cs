/*
 * Bridges Windows MIDI input to standard output, writing one JSON object per line. With --list it
 * reports every input device's id and name. With --source <id> it opens that device, queues four
 * receive buffers, starts input, and then sleeps while a native callback emits each received
 * message. Emit's lock keeps output lines from the callback thread and the main thread whole, and
 * a startup failure is reported before the process exits with code 1.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;

internal class Bridge {
  private delegate void Callback(IntPtr handle, uint message, UIntPtr instance, UIntPtr p1, UIntPtr p2);
  private static object sync=new object();
  /// <summary>
  /// Kept in a static field so the delegate passed to midiInOpen stays reachable for as long as the
  /// driver may call it.
  /// </summary>
  private static Callback callback;
  /// <summary>
  /// Set by the Ctrl+C handler before the reset, so buffers returned during shutdown are neither
  /// read nor queued again.
  /// </summary>
  private static bool stopping=false;

  [DllImport("winmm.dll")] private static extern uint midiInGetNumDevs();
  [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] private struct Caps { public ushort mid, pid; public uint version;
    [MarshalAs(UnmanagedType.ByValTStr,SizeConst=32)] public string name; public uint support; }
  [DllImport("winmm.dll",CharSet=CharSet.Unicode)] private static extern uint midiInGetDevCapsW(UIntPtr id,out Caps caps,uint size);
  [DllImport("winmm.dll")] private static extern uint midiInOpen(out IntPtr handle,uint id,Callback cb,UIntPtr instance,uint flags);
  [DllImport("winmm.dll")] private static extern uint midiInStart(IntPtr h);
  [DllImport("winmm.dll")] private static extern uint midiInReset(IntPtr h);
  [DllImport("winmm.dll")] private static extern uint midiInClose(IntPtr h);
  [StructLayout(LayoutKind.Sequential)] private struct Header { public IntPtr data;public uint length,recorded;public UIntPtr user;public uint flags;public IntPtr next;
    public UIntPtr reserved;public uint offset;[MarshalAs(UnmanagedType.ByValArray,SizeConst=8)] public UIntPtr[] extra; }
  [DllImport("winmm.dll")] private static extern uint midiInPrepareHeader(IntPtr h,IntPtr header,uint size);
  [DllImport("winmm.dll")] private static extern uint midiInAddBuffer(IntPtr h,IntPtr header,uint size);

  private static void Emit(object o){lock(sync) Console.WriteLine(new JavaScriptSerializer().Serialize(o));}
  /// <summary>
  /// Every nonzero WinMM result becomes an exception carrying the numeric code.
  /// </summary>
  private static void Check(uint result){if(result!=0) throw new Exception("WinMM MIDI error "+result);}

  private static void Main(string[] args){try{
    if(args.Length==1 && args[0]=="--list"){
      var devices=new List<object>();
      for(uint i=0;i<midiInGetNumDevs();i++){Caps c;Check(midiInGetDevCapsW(new UIntPtr(i),out c,(uint)Marshal.SizeOf(typeof(Caps))));devices.Add(new{id=i,name=c.name});}
      Emit(new{type="sources",devices=devices});return;
    }
    uint id; if(args.Length!=2 || args[0]!="--source" || !uint.TryParse(args[1],out id)) throw new Exception("Use --source <id>");
    // Exceptions are caught inside the callback and emitted as error objects, so none escape into
    // the native caller.
    callback=delegate(IntPtr hnd,uint message,UIntPtr instance,UIntPtr p1,UIntPtr p2){try{
      if(stopping) return;
      if(message==0x3C3){ // MIM_DATA
        uint raw=(uint)p1.ToUInt64(); byte status=(byte)raw;
        // Only these statuses produce output: F1 and F3 give 2 bytes, F2 gives 3, and F8 or above
        // gives 1. Every other status gives 0 and is not emitted.
        int count=status==0xF1||status==0xF3?2:status==0xF2?3:status>=0xF8?1:0;
        // The packed message holds its first byte in the lowest 8 bits, so data[i] is byte i; for
        // F2 with raw 0x003412F2 this gives [242,18,52] in arrival order.
        if(count>0){var data=new int[count];for(int i=0;i<count;i++)data[i]=(int)((raw>>(8*i))&0xFF);Emit(new{type="midi",data=data});}
      } else if(message==0x3C4){ // MIM_LONGDATA
        IntPtr hp=new IntPtr((long)p1.ToUInt64()); var h=(Header)Marshal.PtrToStructure(hp,typeof(Header));
        var bytes=new byte[h.recorded]; Marshal.Copy(h.data,bytes,0,bytes.Length); Emit(new{type="midi",data=Array.ConvertAll(bytes,b=>(int)b)});
        // Clearing the recorded count and writing the header back before midiInAddBuffer returns
        // the same buffer to the driver, so the four buffers keep cycling.
        h.recorded=0; Marshal.StructureToPtr(h,hp,false);
        Check(midiInAddBuffer(hnd,hp,(uint)Marshal.SizeOf(typeof(Header))));
      }
    }catch(Exception ex){Emit(new{type="error",message=ex.Message});}};
    IntPtr handle; Check(midiInOpen(out handle,id,callback,UIntPtr.Zero,0x30000));
    Console.CancelKeyPress+=delegate{stopping=true;midiInReset(handle);midiInClose(handle);};
    // Each header is copied into unmanaged memory because the driver keeps its pointer. Each
    // buffer holds up to 4096 bytes and is prepared and queued before midiInStart.
    for(int i=0;i<4;i++){Header h=new Header{data=Marshal.AllocHGlobal(4096),length=4096,extra=new UIntPtr[8]};var p=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Header)));Marshal.StructureToPtr(h,p,false);
      Check(midiInPrepareHeader(handle,p,(uint)Marshal.SizeOf(typeof(Header))));Check(midiInAddBuffer(handle,p,(uint)Marshal.SizeOf(typeof(Header))));}    
    // From here, input arrives only through the callback, so the main thread simply blocks.
    Check(midiInStart(handle)); Emit(new{type="ready",id=id.ToString()}); Thread.Sleep(Timeout.Infinite);
  }catch(Exception ex){Emit(new{type="error",message=ex.Message});Environment.Exit(1);} }
}
