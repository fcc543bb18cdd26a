/*
 * Reads keystrokes from a dedicated HID card reader through Windows raw input and uses them to
 * enroll administrator cards into the after-sales kiosk config. RawReader registers a hidden
 * window for keyboard raw input, resolves each event's device path and raises Key events.
 * ReaderFrame assembles digit keystrokes into 10-digit card numbers, ReaderGate binds capture to
 * one device hash and nonce with short expiries, and EnrollmentMatch counts repeated sightings of
 * one card on one device. ReaderEnrollment.Run checks the config and its local owner, shows the
 * dialog and wires reader keys into it. Saving goes through SaveEnrollment, which rereads the file
 * and writes it through SaveConfigAtomic.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// Its WndProc runs on the thread that created the handle, so that thread must pump messages: Start
/// gives it its own STA thread and message loop, while Run uses the dialog's loop.
/// </summary>
internal sealed class RawReader:NativeWindow
{
 [DllImport("user32.dll")] static extern uint GetRawInputDeviceList([Out]Device[] list,ref uint count,uint size);
 [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern uint GetRawInputDeviceInfoW(IntPtr device,uint command,StringBuilder data,ref uint count);
 [DllImport("user32.dll")] static extern uint GetRawInputData(IntPtr data,uint command,IntPtr buffer,ref uint size,uint headerSize);
 [DllImport("user32.dll")] static extern bool RegisterRawInputDevices(Registration[] devices,uint count,uint size);
 /// <summary>
 /// Key carries the device path, the virtual-key code and whether the key was released.
 /// </summary>
 public event Action<string,ushort,bool> Key;public event Action DevicesChanged;
 public event Action<string,bool> DeviceChanged;
 public RawReader(){CreateHandle(new CreateParams{Caption="MELTATRA reader input"});
 // A hidden top-level window, not HWND_MESSAGE (-3), which Mono's X11 driver cannot parent to; it
 // gets the same raw input. Usage page 1, usage 6 registers keyboards; the flags ask for input in the background and device
 // change notices. On failure the window is destroyed before throwing.
 if(!RegisterRawInputDevices(new[]{new Registration{Page=1,Usage=6,Flags=0x2100,Target=Handle}},1,(uint)Marshal.SizeOf(typeof(Registration)))){DestroyHandle();throw new InvalidOperationException("Reader registration failed.");}
 }
 // Mono's X11 driver takes every window for a control's and throws InvalidCastException here; the
 // handle is released all the same.
 public override void DestroyHandle(){try{base.DestroyHandle();}catch(InvalidCastException){ReleaseHandle();}}
 /// <summary>
 /// The path is upper-cased before hashing, so two spellings that differ only in case give the same
 /// 64-character lowercase hex hash.
 /// </summary>
 public static string Hash(string path){return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(path.ToUpperInvariant()))).ToLowerInvariant();}
 /// <summary>
 /// Uses the usual two calls: the first, with no buffer, reports the name length in characters. An
 /// error, a zero length or one over 4096 gives "", and callers treat "" as no reader because it
 /// lacks "HID#".
 /// </summary>
 static string Name(IntPtr handle){uint n=0;if(GetRawInputDeviceInfoW(handle,0x20000007,null,ref n)==uint.MaxValue||n==0||n>4096)return "";var s=new StringBuilder((int)n);return GetRawInputDeviceInfoW(handle,0x20000007,s,ref n)==uint.MaxValue?"":s.ToString();}
 /// <summary>
 /// Keeps only keyboard-type entries (type 1) whose path contains "HID#", with duplicates removed.
 /// An error or a count over 512 gives an empty array. The save handler uses this to confirm that
 /// the candidate reader is still attached.
 /// </summary>
 public static string[] Devices(){uint n=0;uint size=(uint)Marshal.SizeOf(typeof(Device));if(GetRawInputDeviceList(null,ref n,size)==uint.MaxValue||n>512)return Array.Empty<string>();var all=new Device[n];uint c=GetRawInputDeviceList(all,ref n,size);return c==uint.MaxValue?Array.Empty<string>():all.Take((int)c).Where(d=>d.Type==1).Select(d=>Name(d.Handle)).Where(n=>n.Contains("HID#",StringComparison.OrdinalIgnoreCase)).Distinct().ToArray();}
 protected override void WndProc(ref Message m){
  // Device-change message: wParam 2 means removal. The cached name is used first, so a removal
  // still reports the path seen earlier. The cache entry is dropped, and it is written back only
  // for an arrival that has a name.
  if(m.Msg==0xfe){bool removed=m.WParam.ToInt64()==2;string name=names.TryGetValue(m.LParam,out var cached)?cached:Name(m.LParam);names.Remove(m.LParam);if(!removed&&name.Length>0)names[m.LParam]=name;DeviceChanged?.Invoke(name,removed);DevicesChanged?.Invoke();}
  // Input message: the header is two 4-byte fields plus two pointers, 16 bytes on 32-bit and 24 on
  // 64-bit. The first call only asks for the size, which must be from 1 to 1024 bytes.
  if(m.Msg==0xff){uint d=0;uint header=(uint)(8+2*IntPtr.Size);if(GetRawInputData(m.LParam,0x10000003,IntPtr.Zero,ref d,header)==0&&d>0&&d<=1024){IntPtr b=Marshal.AllocHGlobal((int)d);try{
    // The copy must return exactly the sized byte count and type 1 (keyboard). The device handle
    // follows the two 4-byte fields. Names are cached per handle, empty results included, so each
    // handle is looked up once.
    if(GetRawInputData(m.LParam,0x10000003,b,ref d,header)==d&&Marshal.ReadInt32(b)==1){IntPtr h=Marshal.ReadIntPtr(b,8);if(h!=IntPtr.Zero){ if(!names.TryGetValue(h,out string name))names[h]=name=Name(h);
      // The keyboard record follows the header: flags at +2 and the virtual key at +6. Flag bit 1
      // marks a key release.
      if(name.Contains("HID#",StringComparison.OrdinalIgnoreCase)){ushort flags=(ushort)Marshal.ReadInt16(b,(int)header+2);ushort key=(ushort)Marshal.ReadInt16(b,(int)(header+6));Key?.Invoke(name,key,(flags&1)!=0);}}}
    }finally{Marshal.FreeHGlobal(b);}}
  }
  base.WndProc(ref m);
 }
 struct Device{public IntPtr Handle;public uint Type;}
 struct Registration{public ushort Page,Usage;public uint Flags;public IntPtr Target;}
 /// <summary>
 /// Device handle to path cache; it is shared by both message branches and touched only on the
 /// window's thread.
 /// </summary>
 readonly Dictionary<IntPtr,string> names=new();
 /// <summary>
 /// Key events reach the gate with the hashed path and with active() sampled at event time, and any
 /// device change disarms the gate. The caller waits up to 3000 ms for the thread to report ready
 /// and throws on a timeout or a constructor failure.
 /// </summary>
 public static System.Threading.Thread Start(ReaderGate gate,Func<bool> active,Action changed=null){
  Exception error=null;
  using var ready=new System.Threading.ManualResetEventSlim();
  var thread=new System.Threading.Thread(()=>{try{var window=new RawReader();window.Key+=(p,k,r)=>gate.Feed(Hash(p),k,r,ReaderGate.Now,active());window.DevicesChanged+=()=>{gate.Disarm();changed?.Invoke();};ready.Set();Application.Run();GC.KeepAlive(window);}catch(Exception ex){error=ex;ready.Set();}})
   {IsBackground=true};thread.SetApartmentState(System.Threading.ApartmentState.STA);thread.Start();
  if(!ready.Wait(3000)||error!=null)throw new InvalidOperationException("Reader protection unavailable.");return thread;}
}
internal static class ReaderEnrollment
{
 /// <summary>
 /// Returns true only when there are no cards, this is not an add, and both bootstrap fields are
 /// well-formed hex (64 and 32 characters). With cards present it returns false, or throws if
 /// initialization was requested. A wrong role, more than five cards, or no cards with add set also
 /// throws.
 /// </summary>
 internal static bool ResolveInitialize(System.Text.Json.Nodes.JsonObject cfg,bool requested,bool add)
 {
  if(cfg["role"]?.GetValue<string>()!="after-sales"||cfg["cards"] is not System.Text.Json.Nodes.JsonArray cards||cards.Count>5)throw new InvalidOperationException();
  if(cards.Count==0){
   if(!add&&cfg["bootstrapHash"]?.GetValue<string>() is string bh&&bh.Length==64&&bh.All(char.IsAsciiHexDigit)&&cfg["bootstrapSalt"]?.GetValue<string>() is string bs&&bs.Length==32&&bs.All(char.IsAsciiHexDigit))return true;
   throw new InvalidOperationException();
  }
  if(requested)throw new InvalidOperationException();return false;
 }
 static void CheckLocalOwner(System.Text.Json.Nodes.JsonObject cfg)
 {
  if(cfg["accountCreatedByPackage"]?.GetValue<bool>()!=true||cfg["userName"]?.GetValue<string>() is not string localName||localName.Length==0||cfg["userSid"]?.GetValue<string>() is not string sid||sid.Length==0)throw new InvalidOperationException();
  var account=Native.AccountName(sid);
  if(!account.Equals(Environment.MachineName+"\\"+localName,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException();
 }
 /// <summary>
 /// Results: 0 for a save or a preview, 2 for a cancel or a close without saving, 20 for a rejected
 /// config or state, 21 when not elevated, 22 for an exception after the reader stage starts, and
 /// 23 for a failed save.
 /// </summary>
 public static int Run(bool initialize,string previewPath=null,bool add=false,bool resetBootstrap=false)
 {
  Application.SetHighDpiMode(HighDpiMode.SystemAware);Application.EnableVisualStyles();var admin=new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent());
  if(previewPath==null&&!admin.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator)){MessageBox.Show("请从 Windows 维护管理员账号运行管理员与读卡器设置，并允许管理员授权。","售后读卡器");return 21;}
  string path=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"MELTATRAAfterSalesKiosk","config.json");System.Text.Json.Nodes.JsonObject cfg=null;RawReader window=null;EnrollmentDialog form=null;string stage="configuration";
  // The lock file is held with FileShare.None for the whole try block, so a second concurrent run
  // fails to open it and ends in the configuration error. Preview builds an in-memory config
  // instead of reading disk.
  try{try{using var updateLock=previewPath==null?new System.IO.FileStream(path+".reader.lock",System.IO.FileMode.OpenOrCreate,System.IO.FileAccess.ReadWrite,System.IO.FileShare.None):null;cfg=previewPath==null?System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(path))!.AsObject():new System.Text.Json.Nodes.JsonObject{["role"]="after-sales",["cards"]=new System.Text.Json.Nodes.JsonArray(),["bootstrapHash"]="preview-only"};
   if(previewPath==null){CheckLocalOwner(cfg);
    if(resetBootstrap){if(cfg["cards"] as System.Text.Json.Nodes.JsonArray is not {Count:0}){MessageBox.Show("已有管理员卡，不能重置初始化密码；已登记卡及读卡器绑定保持不变。","重置已拒绝");return 20;}
     if(MessageBox.Show("仅重置尚未完成登记的初始化密码为 123，并备份配置。Windows 账号密码、台账地址及业务权限不变；仍须真实刷同一张管理员卡两次。是否继续？","重置初始化密码",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return 2;
     // After a reset the config is reread from disk and initialization is forced, so
     // ResolveInitialize sees the new bootstrap fields.
     ResetBootstrap(path,cfg);cfg=System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(path))!.AsObject();initialize=true;}
    initialize=ResolveInitialize(cfg,initialize,add);}
   // Adding needs an existing reader binding and fewer than five cards. In preview this always
   // stops here with 20, because the preview config has neither.
   if(add&&((cfg["cards"] as System.Text.Json.Nodes.JsonArray)!.Count>=5||cfg["unlockReaderDeviceHash"]==null)){MessageBox.Show("请先完成初始化及绑定，名册最多五张管理员卡。","管理员登记");return 20;}
   bool capture=initialize||add;
   // Preview renders the dialog invisibly to a PNG and returns before any reader window, timer or
   // save exists.
   form=new EnrollmentDialog(cfg,initialize,add);if(previewPath!=null){form.SaveAction.Enabled=false;form.Verify.Enabled=false;form.Opacity=0;form.ShowInTaskbar=false;form.Show();Application.DoEvents();using var b=new System.Drawing.Bitmap(form.Width,form.Height);form.DrawToBitmap(b,new System.Drawing.Rectangle(0,0,form.Width,form.Height));b.Save(System.IO.Path.GetFullPath(previewPath),System.Drawing.Imaging.ImageFormat.Png);return 0;}
   // Any previous window is destroyed before a new one is made. Keys reach the form only while it
   // holds focus, and a construction failure only marks the reader unavailable; the Retry button
   // calls this again.
   int result=2;stage="reader-input";void StartReader(){window?.DestroyHandle();window=null;form.SetReaderAvailability(false);try{window=new RawReader();window.Key+=(p,k,r)=>{if(form.ContainsFocus)form.FeedReaderKey(p,k,r,ReaderGate.Now);};window.DeviceChanged+=form.DeviceChanged;form.SetReaderAvailability(true);}catch{form.SetReaderAvailability(false);}}
   form.RetryReader.Click+=(_,_)=>StartReader();StartReader();
   // Every 150 ms the form gets a fresh ReaderGate timestamp through Poll.
   using var timer=new System.Windows.Forms.Timer{Interval=150};timer.Tick+=(_,_)=>form.Poll(ReaderGate.Now);
   // The candidate must still be set, its device still attached and its timestamp no older than
   // 30000 ms. The same checks repeat after the confirmation box, because reader keys can change
   // the candidate while that modal box is open.
   form.SaveAction.Click+=(_,_)=>{string dev=form.CandidateDevice,card=form.CandidateCard;if(window==null||dev==null||card==null||!form.SaveAction.Enabled||!RawReader.Devices().Contains(dev)||ReaderGate.Now-form.CandidateAt>30000)return;
    if(MessageBox.Show("确认这是专用读卡器，而不是普通键盘？更换 USB 接口可能需要重新绑定。","确认绑定",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
    if(form.CandidateDevice!=dev||form.CandidateCard!=card||!form.SaveAction.Enabled||!RawReader.Devices().Contains(dev)||ReaderGate.Now-form.CandidateAt>30000){MessageBox.Show("读卡器或确认状态已变化，请重新刷卡。","未保存");return;}
    // False here means the card is already on the roster in add mode; the config is left
    // unchanged.
    try{if(!ReaderEnrollment.SaveEnrollment(path,cfg,initialize,add,dev,card)){MessageBox.Show("此管理员卡已登记。","管理员登记");return;}
     result=0;MessageBox.Show(capture?"管理员卡及本机读卡器已保存。请登录售后账号，输入原系统账号密码后，再刷登记卡验收。":"本机读卡器已绑定，原管理员卡保持不变。请登录售后账号进行实际刷卡验收。",capture?"登记完成":"绑定完成");
     form.Close();}
    catch{result=23;MessageBox.Show("绑定未保存（AS-READER-SAVE）。请检查维护权限或配置是否被其他维护窗口修改；未清空管理员卡。","保存失败");}
   };
   // Mono's X11 driver gives focus back to no window when a message box closes; reader keys count
   // only while the dialog has it.
   form.SaveAction.Click+=(_,_)=>form.Focus();
   timer.Start();Application.Run(form);timer.Stop();return result;}
  finally{window?.DestroyHandle();form?.Dispose();}
 }catch{MessageBox.Show(stage=="configuration"?"售后配置或本机账号归属未通过检查（AS-READER-CONFIG）。请先完成一键部署；如尚无管理员卡，可从维护管理员账号重置初始化密码。不要复制旧电脑的 config.json。":"读卡输入服务未启动（AS-READER-INPUT）。请重新打开设置并检测设备；不要用键盘输入管理员卡。","管理员与读卡器设置失败");return stage=="configuration"?20:22;}
 }
 /// <summary>
 /// The file is reread and must DeepEquals the config loaded earlier, so any change since loading
 /// aborts. A uniquely named copy is made without overwriting and checked byte for byte before the
 /// bootstrap salt (16 random bytes, 32 hex characters) and the hash of "salt:123" replace the old
 /// fields. The backup path is returned.
 /// </summary>
 internal static string ResetBootstrap(string path,System.Text.Json.Nodes.JsonObject expected)
 {
  var reread=System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(path))!.AsObject();
  if(reread["role"]?.GetValue<string>()!="after-sales"||reread["userSid"]?.GetValue<string>() is not {Length:>0}||reread["cards"] as System.Text.Json.Nodes.JsonArray is not {Count:0}||!System.Text.Json.Nodes.JsonNode.DeepEquals(reread,expected))throw new InvalidOperationException();
  string salt=Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();string file=path+".bootstrap-backup-"+Guid.NewGuid().ToString("N")+".json";
  System.IO.File.Copy(path,file,false);if(!System.IO.File.ReadAllBytes(path).AsSpan().SequenceEqual(System.IO.File.ReadAllBytes(file)))throw new System.IO.IOException();
  reread["bootstrapSalt"]=salt;reread["bootstrapHash"]=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(salt+":"+"123"))).ToLowerInvariant();SaveConfigAtomic(path,reread);return file;
 }
 /// <summary>
 /// Recomputes lowercase hex SHA-256 of "salt:card" and compares the two values in fixed time;
 /// values of different lengths compare unequal.
 /// </summary>
 static bool Matches(System.Text.Json.Nodes.JsonNode entry,string card)
 {string salt=entry["salt"]!.GetValue<string>();string expected=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(salt+":"+card))).ToLowerInvariant();
  return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(expected),System.Text.Encoding.ASCII.GetBytes(entry["hash"]!.GetValue<string>()));}
 /// <summary>
 /// There are three modes. Initialize stores the first card and consumes the bootstrap fields, add
 /// stores another card for the already bound reader, and neither rebinds the reader for a card
 /// that is already enrolled. Both flags together throw.
 /// </summary>
 internal static bool SaveEnrollment(string path,System.Text.Json.Nodes.JsonObject expected,bool initialize,bool add,string device,string card)
 {
  if(card.Length!=10||!card.All(char.IsAsciiDigit)||device.Length==0||initialize&&add)throw new InvalidOperationException();
  // Initialization requires the bootstrap fields captured at load to be well formed; a later
  // check then requires the file to still hold them unchanged.
  if(initialize&&(expected["bootstrapHash"]?.GetValue<string>() is not {Length:64} hash||!hash.All(char.IsAsciiHexDigit)||expected["bootstrapSalt"]?.GetValue<string>() is not {Length:32} bootstrapSalt||!bootstrapSalt.All(char.IsAsciiHexDigit)))throw new InvalidOperationException();
  var file=System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(path))!.AsObject();
  // The SID on disk must still equal the one loaded, which ties the save to the checked owner.
  if(file["role"]?.GetValue<string>()!="after-sales"||file["userSid"]?.GetValue<string>()!=expected["userSid"]?.GetValue<string>()||file["cards"] is not System.Text.Json.Nodes.JsonArray cards)throw new InvalidOperationException();
  if(initialize&&(cards.Count!=0||file["bootstrapHash"]?.GetValue<string>()!=expected["bootstrapHash"]?.GetValue<string>()||file["bootstrapSalt"]?.GetValue<string>()!=expected["bootstrapSalt"]?.GetValue<string>()))throw new InvalidOperationException();
  // Adding needs one to four existing cards and the same reader whose hash is already bound.
  if(add&&(cards.Count>=5||cards.Count==0||RawReader.Hash(device)!=file["unlockReaderDeviceHash"]?.GetValue<string>()))throw new InvalidOperationException();
  // Never store a second hash of the same card.
  if(add&&cards.Any(e=>Matches(e,card)))return false;
  // A rebind proves possession by requiring the swiped card to match an enrolled entry.
  if(!initialize&&!add&&!cards.Any(e=>Matches(e,card)))throw new InvalidOperationException();
  if(initialize||add)
  {string salt=Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();string hashNow=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(salt+":"+card))).ToLowerInvariant();
   // Each card gets its own salt, and only the last four digits are kept in clear, e.g.
   // "0012345678" stores "5678". Removing the bootstrap fields means the initialization password
   // cannot be used again.
   cards.Add(new System.Text.Json.Nodes.JsonObject{["salt"]=salt,["hash"]=hashNow,["last4"]=card[^4..]});if(initialize){file.Remove("bootstrapHash");file.Remove("bootstrapSalt");}}
  // Every mode rebinds the reader hash and stamps the binding time.
  file["unlockReaderDeviceHash"]=RawReader.Hash(device);file["readerBoundAt"]=DateTimeOffset.UtcNow.ToString("O");
  SaveConfigAtomic(path,file);return true;
 }
 /// <summary>
 /// The config is written as indented UTF-8 with no byte-order mark into a new uniquely named temp
 /// file, flushed to disk and read back. It then replaces the target, which is read back once more.
 /// The finally block deletes any temp file left behind by a failure.
 /// </summary>
 internal static void SaveConfigAtomic(string path,System.Text.Json.Nodes.JsonObject config)
 {
  byte[] bytes=new System.Text.UTF8Encoding(false).GetBytes(config.ToJsonString(new System.Text.Json.JsonSerializerOptions{WriteIndented=true}));string temp=path+".reader-"+Guid.NewGuid().ToString("N");
  try
  {
   using(var stream=new System.IO.FileStream(temp,System.IO.FileMode.CreateNew,System.IO.FileAccess.Write,System.IO.FileShare.None)){stream.Write(bytes);stream.Flush(true);}
   if(!System.IO.File.ReadAllBytes(temp).AsSpan().SequenceEqual(bytes))throw new System.IO.IOException("Enrollment temporary write verification failed.");
   System.IO.File.Replace(temp,path,null);
   if(!System.IO.File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes))throw new System.IO.IOException("Enrollment configuration readback failed.");
  }
  finally{if(System.IO.File.Exists(temp))System.IO.File.Delete(temp);}
 }
}
/// <summary>
/// Turns key-down events into 10-digit card numbers. Auto-repeat (a second key-down without a
/// release), a non-digit, a gap over 250 ms or an 11th digit discards the partial value.
/// </summary>
internal sealed class ReaderFrame
{
 string value="";long last;public long CompletionAt{get;private set;}
 readonly HashSet<ushort> pressed=new();
 public void Clear(){value="";last=0;pressed.Clear();}
 /// <summary>
 /// Flush runs before each key-down, so a complete value idle for at least 120 ms is returned
 /// before this key starts a new one. Example: digits 20 ms apart, then Enter 20 ms later: Flush
 /// returns null and Enter returns the 10 digits with CompletionAt set to now.
 /// </summary>
 public string Feed(ushort key,bool released,long now)
 {
  if(released){pressed.Remove(key);return null;}
  if(!pressed.Add(key)){value="";return null;}
  string completed=Flush(now);
  if(key==13){completed??=value.Length==10?value:null;if(completed!=null&&value.Length==10)CompletionAt=now;value="";last=now;return completed;}
  // Virtual keys 48–57 are the top-row digits and 96–105 the numpad digits.
  int digit=key is>=48 and<=57?key-48:key is>=96 and<=105?key-96:-1;
  if(digit<0){value="";return completed;}
  if(now-last>250)value="";value+=digit;last=now;if(value.Length>10)value="";return completed;
 }
 public string Flush(long now)
 {if(now-last<120)return null;string completed=value.Length==10?value:null;if(completed!=null)CompletionAt=last;value="";return completed;}
}
/// <summary>
/// Feed runs on the reader thread and Arm/Take run on the UI thread, so the lock guards all state.
/// Re-arming with the same device and nonce before expiry only extends the window, to 2000 ms from
/// now.
/// </summary>
internal sealed class ReaderGate
{
 readonly object gate=new();readonly ReaderFrame frame=new();string device,challenge,card;long expires,captured;
 public void Arm(string deviceHash,string nonce,long now){lock(gate){if(device!=deviceHash||challenge!=nonce||now>=expires){frame.Clear();card=null;challenge=nonce;device=deviceHash;}expires=now+2000;}}
 public void Disarm(){lock(gate){challenge=card=null;expires=0;frame.Clear();}}
 public void Feed(string deviceHash,ushort key,bool released,long now,bool active){lock(gate){
  // A key arriving while inactive, expired or unarmed disarms the gate and drops any partial
  // input.
  if(!active||now>=expires||challenge==null){Disarm();return;}
  // Keys from other devices are ignored without disarming the gate.
  if(deviceHash!=device)return;string completed=frame.Feed(key,released,now);if(completed!=null){card=completed;captured=frame.CompletionAt;}}}
 public string Take(string nonce,long now,bool active){lock(gate){
  if(!active||now>=expires||challenge!=nonce){Disarm();return null;}
  string completed=frame.Flush(now);if(completed!=null){card=completed;captured=frame.CompletionAt;}
  // A card counts only if it completed within 1200 ms, e.g. completed at 5000 ms: Take at 6100
  // returns it, at 6300 null. It is consumed either way, and the window extends 2000 ms.
  completed=card!=null&&now-captured<=1200?card:null;card=null;expires=now+2000;return completed;}}
 /// <summary>
 /// Milliseconds from the monotonic Stopwatch, unaffected by wall-clock changes.
 /// </summary>
 public static long Now=>(long)(Stopwatch.GetTimestamp()*1000.0/Stopwatch.Frequency);
}
internal sealed class EnrollmentMatch
{
 string device;string card;long at;
 public void Clear(){device=card=null;at=0;}
 /// <summary>
 /// A new device, a new card or more than 30000 ms since the last counted sighting restarts the
 /// count and returns false. A repeat under 400 ms is ignored without moving the timestamp.
 /// Example: 1000 gives false, 1200 false, 3000 true.
 /// </summary>
 public bool Accept(string path,string value,long now)
 {
  if(device!=path||card!=value||now-at>30000){device=path;card=value;at=now;return false;}
  if(now-at<400)return false;at=now;return true;
 }
}
