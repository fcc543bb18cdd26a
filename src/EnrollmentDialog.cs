/*
 * Implements a Windows Forms dialog that registers or rebinds an administrator card read from a
 * USB reader that types like a keyboard, in one of three modes chosen by the constructor flags:
 * first-time setup, adding a card, or rebinding the reader. First-time setup must pass a salted
 * SHA-256 check of the initialization password before any card input is accepted; the other modes
 * start authorized. The owner passes raw key events in through FeedReaderKey, reports unplugged
 * devices through DeviceChanged and calls Poll on a timer. Each device path gets its own
 * ReaderFrame, whose completed card numbers go through Accept and are checked against the config.
 * A card becomes confirmed after two matching swipes, or after one swipe of an already registered
 * card when rebinding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Text;
using System.Security.Cryptography;
using System.Drawing;
using System.Windows.Forms;
sealed class EnrollmentDialog : Form
{
    private static readonly Color Ink=Color.FromArgb(32,39,47); private static readonly Color Accent=Color.FromArgb(205,75,84); private static readonly Color Muted=Color.FromArgb(123,130,141);
    /// <summary>
    /// capture is true for setup and add, the two modes that need a double swipe; rebinding is the
    /// only mode with it false. frames keeps one partial key sequence per device path, so keys from
    /// two readers never mix.
    /// </summary>
    private readonly JsonObject config; private readonly bool initialize, add, capture; private readonly Dictionary<string,ReaderFrame> frames=new(); private readonly EnrollmentMatch enrollment=new();
    private readonly Panel passwordPanel,readerPanel;private readonly Label readerHeading,readerHint,maskedCard,readerDevice,scanCount; private readonly Label[] steps; private readonly PictureBox logo;
    private readonly CheckBox revealPassword;
    private int passwordFailures; public TextBox Password { get; }
    public Label Status{get;} public Button Verify{get;} public Button SaveAction{get;} public Button CancelAction{get;} public Button RetryReader{get;}
    public bool SetupAuthorized { get; private set; } public string? CandidateDevice { get; private set; } public string? CandidateCard { get; private set; } public long CandidateAt { get; private set; }
    private bool readerAvailable=true;
    /// <summary>
    /// SetupAuthorized starts true unless initializing, so add and rebind go straight to card
    /// reading while setup waits for VerifyPassword.
    /// </summary>
    public EnrollmentDialog(JsonObject cfg,bool initialize,bool add){config=cfg;this.initialize=initialize;this.add=add;capture=initialize||add;SetupAuthorized=!initialize;Text="星湖庭 · 售后管理员";ClientSize=new Size(680,540);AutoScaleMode=AutoScaleMode.Dpi;AutoScaleDimensions=new SizeF(96,96);StartPosition=FormStartPosition.CenterScreen;MaximizeBox=false;FormBorderStyle=FormBorderStyle.FixedDialog;Font=new Font("Microsoft YaHei",10F);ForeColor=Ink;BackColor=Color.White;
        // Root rows from top to bottom: header 88, progress strip 56, content taking the remaining
        // height, status 64, buttons 64.
        var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=5,Padding=new Padding(28,16,28,18),BackColor=Color.White};foreach(var h in new float[]{88,56})root.RowStyles.Add(new RowStyle(SizeType.Absolute,h));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,64));root.RowStyles.Add(new RowStyle(SizeType.Absolute,64));
        var header=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=2,Margin=Padding.Empty};header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,82));header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));header.RowStyles.Add(new RowStyle(SizeType.Percent,55));header.RowStyles.Add(new RowStyle(SizeType.Percent,45));
        logo=new PictureBox{Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom,Margin=new Padding(0,4,16,12),AccessibleName="星湖庭"};string[] logoCandidates=[Path.Combine(AppContext.BaseDirectory,"..","Extension","assets","LOGO1.png"),Path.Combine(AppContext.BaseDirectory,"..","..","Extensions","MELTATRA-AfterSales","assets","LOGO1.png")];
        // The image is copied into a new Bitmap and the one loaded from the file is disposed, so
        // the PNG is not left open; the first path that exists wins, and the logo stays empty if
        // neither does.
        foreach(var logoPath in logoCandidates)if(File.Exists(logoPath)){using var source=new Bitmap(logoPath);logo.Image=new Bitmap(source);break;}
        header.Controls.Add(logo,0,0);header.SetRowSpan(logo,2);header.Controls.Add(new Label{Text=initialize?"首次启用售后工作台":add?"新增管理员卡":"重新绑定读卡器",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Font=new Font(Font.FontFamily,20,FontStyle.Bold),Margin=Padding.Empty},1,0);header.Controls.Add(new Label{Text="星湖庭 · 管理员身份登记",Dock=DockStyle.Fill,ForeColor=Muted,Margin=Padding.Empty},1,1);
        // The number of step labels sets how many columns the strip has: three for setup and two
        // for the other modes.
        var progress=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=initialize?3:2,RowCount=1,Margin=new Padding(0,4,0,12)};var labels=initialize?new[]{"1  验证密码","2  双次刷卡","3  确认登记"}:add?new[]{"1  双次刷卡","2  确认登记"}:new[]{"1  刷已登记卡","2  确认绑定"};steps=new Label[labels.Length];
        for(int i=0;i<labels.Length;i++){progress.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/labels.Length));steps[i]=new Label{Text=labels[i],Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,Margin=new Padding(i==0?0:1,0,0,0)};progress.Controls.Add(steps[i],i,0);}
        var content=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty}; content.AutoScroll=true;
        passwordPanel=new Panel{Dock=DockStyle.Fill,Visible=initialize}; passwordPanel.AutoScroll=true;
        var passwordLayout=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,ColumnCount=2,RowCount=4,Margin=Padding.Empty};passwordLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));passwordLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,160));foreach(var h in new float[]{52,38,64,44})passwordLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,h));
        passwordLayout.Controls.Add(new Label{Text="验证初始化密码",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Font=new Font(Font.FontFamily,17,FontStyle.Bold),Margin=Padding.Empty},0,0);passwordLayout.SetColumnSpan(passwordLayout.Controls[^1],2);passwordLayout.Controls.Add(new Label{Text="初始化密码",Dock=DockStyle.Fill,ForeColor=Muted,TextAlign=ContentAlignment.BottomLeft,Margin=new Padding(0,0,0,6)},0,1);passwordLayout.SetColumnSpan(passwordLayout.Controls[^1],2);
        Password=new TextBox{Anchor=AnchorStyles.Left|AnchorStyles.Right,UseSystemPasswordChar=true,ImeMode=ImeMode.Disable,MaxLength=128,Font=new Font(Font.FontFamily,18),Margin=new Padding(0,6,16,6),AccessibleName="初始化密码",TabIndex=0};
        // Each time the box gets focus, switches to the first installed en-US input language, if
        // any, so the password is typed without an IME layout.
        Password.Enter+=(_,_)=>{foreach(InputLanguage language in InputLanguage.InstalledInputLanguages){if(language.Culture.Name!="en-US")continue;InputLanguage.CurrentInputLanguage=language;break;}};
        Verify=ActionButton("验证密码",true);Verify.Dock=DockStyle.Fill;Verify.Margin=new Padding(0,6,0,6);Verify.TabIndex=1;passwordLayout.Controls.Add(Password,0,2);passwordLayout.Controls.Add(Verify,1,2);
        revealPassword=new CheckBox{Text="显示密码",Dock=DockStyle.Fill,Margin=Padding.Empty,ForeColor=Muted,TabIndex=2};revealPassword.CheckedChanged+=(_,_)=>Password.UseSystemPasswordChar=!revealPassword.Checked;passwordLayout.Controls.Add(revealPassword,0,3);
        passwordPanel.Controls.Add(passwordLayout);
        readerPanel=new Panel{Dock=DockStyle.Fill,Visible=!initialize}; readerPanel.AutoScroll=true;
            var readerLayout=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,ColumnCount=2,RowCount=4};readerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));readerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,100));foreach(var h in new float[]{56,60,56,40})readerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,h));
            readerHeading=new Label{Dock=DockStyle.Fill,Text=capture?"刷管理员卡":"刷已登记管理员卡",Font=new Font(Font.FontFamily,17,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft,Margin=Padding.Empty};scanCount=new Label{Dock=DockStyle.Fill,Font=new Font(Font.FontFamily,24,FontStyle.Bold),ForeColor=Accent,TextAlign=ContentAlignment.MiddleRight,Margin=Padding.Empty};
            maskedCard=new Label{Dock=DockStyle.Fill,Text="尚未读取管理员卡",Font=new Font(Font.FontFamily,19),TextAlign=ContentAlignment.MiddleLeft,Margin=Padding.Empty};
            readerHint=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Margin=Padding.Empty};readerDevice=new Label{Dock=DockStyle.Fill,Text="专用 USB 读卡器",ForeColor=Muted,TextAlign=ContentAlignment.MiddleLeft,Margin=Padding.Empty};
            readerLayout.Controls.Add(readerHeading,0,0);readerLayout.Controls.Add(scanCount,1,0);readerLayout.Controls.Add(maskedCard,0,1);readerLayout.SetColumnSpan(maskedCard,2);readerLayout.Controls.Add(readerHint,0,2);readerLayout.SetColumnSpan(readerHint,2);readerLayout.Controls.Add(readerDevice,0,3);readerLayout.SetColumnSpan(readerDevice,2);
            readerPanel.Controls.Add(readerLayout);content.Controls.Add(readerPanel);content.Controls.Add(passwordPanel);
        Status=new Label{Text=initialize?"验证后登记首张管理员卡。":"等待刷卡。",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,ForeColor=Muted,Margin=Padding.Empty,AutoEllipsis=false};
        var actionLayout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=1,Margin=new Padding(0,10,0,0)};actionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));actionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,132));actionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,232));
        CancelAction=ActionButton(initialize?"稍后处理":"取消",false);CancelAction.Dock=DockStyle.Fill;CancelAction.Margin=new Padding(0,0,12,0);RetryReader=ActionButton("重新检测设备",false);RetryReader.Dock=DockStyle.Fill;RetryReader.Margin=new Padding(0,0,12,0);SaveAction=ActionButton(initialize?"完成管理员登记":capture?"登记管理员卡":"确认绑定读卡器",true);SaveAction.Dock=DockStyle.Fill;SaveAction.Margin=Padding.Empty;SaveAction.Enabled=false;
        actionLayout.Controls.Add(RetryReader,0,0);actionLayout.Controls.Add(CancelAction,1,0);actionLayout.Controls.Add(SaveAction,2,0);
        // Only Verify and CancelAction get handlers here; SaveAction and RetryReader are public
        // for the owner to handle. UpdateProgress(false) sets the first colours and counter text.
        root.Controls.Add(header,0,0);root.Controls.Add(progress,0,1);root.Controls.Add(content,0,2);root.Controls.Add(Status,0,3);root.Controls.Add(actionLayout,0,4);Controls.Add(root);UpdateProgress(false);if(initialize)AcceptButton=Verify;Verify.Click+=(_,_)=>VerifyPassword();CancelAction.Click+=(_,_)=>Close();
                // After the form is shown, its size is limited to the screen's working area minus
                // 24 pixels in each direction, so the fixed dialog fits on small or scaled
                // screens.
                Shown+=(_,_)=>{var wa=Screen.FromControl(this).WorkingArea;Size=new Size(Math.Min(Width,wa.Width-24),Math.Min(Height,wa.Height-24));if(initialize)Password.Focus();};
        KeyPreview=true;
    }
    /// <summary>
    /// The colours depend on the Enabled state, so turning SaveAction on or off also switches it
    /// between the accent colour and the grey disabled look.
    /// </summary>
    static Button ActionButton(string text,bool primary){var button=new Button{Text=text,FlatStyle=FlatStyle.Flat,UseVisualStyleBackColor=false,Cursor=Cursors.Hand,BackColor=primary?Accent:Color.FromArgb(241,244,245),ForeColor=primary?Color.White:Ink,Font=new Font("Microsoft YaHei",10,FontStyle.Bold)};button.FlatAppearance.BorderSize=0;button.EnabledChanged+=(_,_)=>{button.BackColor=!button.Enabled?Color.FromArgb(229,234,236):primary?Accent:Color.FromArgb(241,244,245);button.ForeColor=!button.Enabled?Muted:primary?Color.White:Ink;};return button;}
    /// <summary>
    /// Walks the whole control tree and multiplies every Absolute row height and column width by
    /// factor; Percent styles are left alone. The change is cumulative, so calling it a second time
    /// scales twice.
    /// </summary>
    internal void ScaleLayoutMetrics(float factor)
    {
        void Visit(Control c)
        {
            if (c is TableLayoutPanel t) {
                foreach (RowStyle r in t.RowStyles) if (r.SizeType == SizeType.Absolute) r.Height *= factor;
                foreach (ColumnStyle col in t.ColumnStyles) if (col.SizeType == SizeType.Absolute) col.Width *= factor;
            }
            foreach (Control child in c.Controls) Visit(child);
        }
        Visit(this);
    }

    protected override void OnLoad(EventArgs e)
    {
        // Absolute row and column sizes are given in 96-DPI units and multiplied here, e.g. 88
        // becomes 132 at 144 DPI. This has to run before base.OnLoad lays the form out.
        // Mono's WinForms has no DeviceDpi; with AutoScaleMode.Dpi the current dimensions are the device's DPI.
        ScaleLayoutMetrics(CurrentAutoScaleDimensions.Width / 96f);
        base.OnLoad(e);
    }

    void UpdateProgress(bool confirmed)
    {
        // Picks the highlighted step: step 0 until the password is verified, the last step once
        // confirmed, otherwise step 1 in setup and step 0 elsewhere. In setup with three steps,
        // verified but unconfirmed gives 1 and confirmed gives 2.
        int active=!SetupAuthorized?0:confirmed?steps.Length-1:initialize?1:0;
        for(int i=0;i<steps.Length;i++){steps[i].BackColor=i==active?Accent:i<active?Color.FromArgb(224,243,236):Color.FromArgb(243,245,246);steps[i].ForeColor=i==active?Color.White:i<active?Accent:Muted;}
        // Counter: 0 with no candidate, 1 after one read, and 2 once confirmed in capture mode.
        // The total shown is 2 for capture and 1 for rebinding, e.g. "1 / 2" after the first
        // swipe.
        scanCount.Text=(CandidateCard is null?0:confirmed?(capture?2:1):1)+(capture?" / 2":" / 1");
        readerHeading.Text=confirmed?"管理员卡已确认":capture?"刷管理员卡":"刷已登记管理员卡";
        readerHint.Text=confirmed?(capture?"核对卡尾号后确认登记。":"核对卡尾号后确认绑定读卡器。"):CandidateCard is null?(capture?"等待第一次刷卡":"等待已登记管理员卡"):"第一次已读取，请移开卡片，约一秒后再刷同一张卡。";
        readerHint.ForeColor=confirmed?Accent:Ink;
    }
    static bool ScannerKey(Keys keyData)
    {
        // Masking with KeyCode drops modifier bits, so Shift plus a digit still counts as reader
        // input.
        Keys key=keyData&Keys.KeyCode;return key is Keys.Tab or Keys.Enter or >= Keys.D0 and <= Keys.D9 or >= Keys.NumPad0 and <= Keys.NumPad9;
    }
    /// <summary>
    /// Once authorized, Tab, Enter and digits are reported as handled, so reader keystrokes cannot
    /// move focus or press the default button.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg,Keys keyData){return SetupAuthorized&&ScannerKey(keyData)||base.ProcessCmdKey(ref msg,keyData);}
    /// <summary>
    /// 0x0102 is WM_CHAR; once authorized, tab, line feed, carriage return and ASCII digit
    /// characters are dropped so they never reach the focused control.
    /// </summary>
    protected override bool ProcessKeyPreview(ref Message msg){bool scannerInput=SetupAuthorized&&msg.Msg==0x0102&&(msg.WParam.ToInt64() is 9 or 10 or 13 or >= 48 and <= 57);return scannerInput||base.ProcessKeyPreview(ref msg);}

    private void VerifyPassword()
    {
        // Does nothing outside setup or after a success, so pressing Enter again cannot check
        // twice.
        if(!initialize||SetupAuthorized)return;
        // The hash input is the config's bootstrapSalt, a colon and the typed text as UTF-8; a
        // missing bootstrapSalt key throws here.
        var bytes=Encoding.UTF8.GetBytes(config["bootstrapSalt"]!.GetValue<string>()+":"+Password.Text);
        string hash=Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();Password.Clear();
        // The lowercase hex digest is compared with bootstrapHash in fixed time; different lengths
        // simply fail. The fifth failure closes the dialog, and the text box was already cleared
        // before the comparison.
        if(!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(hash),Encoding.ASCII.GetBytes(config["bootstrapHash"]!.GetValue<string>()))){Status.Text="初始化密码不正确，请重新输入。";Status.ForeColor=Color.FromArgb(166,55,42);Password.Focus();if(++passwordFailures>=5)Close();return;}
        // AcceptButton is cleared so the Enter a reader sends after a card number can no longer
        // trigger Verify.
        SetupAuthorized=true;AcceptButton=null;revealPassword.Checked=false;passwordPanel.Hide();readerPanel.Show();readerPanel.BringToFront();
        UpdateProgress(false);Status.ForeColor=Muted;Status.Text="密码已验证。管理员卡仅接受专用读卡器刷卡。";
        if(!readerAvailable)Status.Text="密码已验证；读卡服务尚未启动，请点击重新检测设备（AS-READER-INPUT）。";
    }
    public void SetReaderAvailability(bool available)
    {
        readerAvailable=available;
        // Losing the reader throws away all partial key sequences and any half-confirmed card, so
        // a swipe cannot be completed from keys on both sides of a reconnect.
        if(!available){frames.Clear();ClearCandidate();Status.Text="读卡输入服务尚未启动。可验证密码，连接 USB 读卡器后重新检测（AS-READER-INPUT）。";return;}
        Status.Text=SetupAuthorized?"等待读卡器输出完整的 10 位卡号；请移开卡片后重新刷卡。":"读卡输入服务已启动；请先验证初始化密码。";
    }
    /// <summary>
    /// Input is ignored until the password step passes and the reader is available. The frame for a
    /// device is created on its first key.
    /// </summary>
    public void FeedReaderKey(string path,ushort key,bool released,long now){ if(!SetupAuthorized || !readerAvailable)return; if(!frames.TryGetValue(path,out ReaderFrame? frame))frames[path]=frame=new ReaderFrame(); Accept(path,frame.Feed(key,released,now),now); }
    private void Accept(string path,string? card,long now)
    {
        if(card is null || !SetupAuthorized)return;
        // In add mode the card must come from the reader whose path hash matches
        // unlockReaderDeviceHash; a missing key gives null, which never equals the hash, so every
        // card is refused.
        if(add && RawReader.Hash(path)!=config["unlockReaderDeviceHash"]?.GetValue<string>()){ClearCandidate();Status.ForeColor=Color.FromArgb(166,55,42);Status.Text="请使用已绑定的读卡器，其他设备不接受登记。";return;}
        // Rebinding checks the card against every entry in cards with that entry's salt, the same
        // scheme as the password. valid is ORed and the loop never stops early, so all entries are
        // always hashed.
        bool valid=capture;if(!capture)foreach(var entry in config["cards"]!.AsArray()){string hash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(entry!["salt"]!.GetValue<string>()+":"+card))).ToLowerInvariant();valid|=CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(hash),Encoding.ASCII.GetBytes(entry["hash"]!.GetValue<string>()));}
        if(!valid){ClearCandidate();Status.ForeColor=Color.FromArgb(166,55,42);Status.Text="此卡未登记，请刷已登记的管理员卡。";return;}
        // In capture mode EnrollmentMatch decides whether this read confirms an earlier one. Only
        // the last four characters are displayed, and the part after the first '#' in the device
        // path labels the reader, falling back to "USB HID".
        bool confirmed=!capture||enrollment.Accept(path,card,now);CandidateDevice=path;CandidateCard=card;CandidateAt=now;maskedCard.Text="管理员卡尾号  "+card[^4..];string[] devicePath=path.Split('#');readerDevice.Text="专用读卡器 · "+(devicePath.Length>1?devicePath[1]:"USB HID");UpdateProgress(confirmed);Status.ForeColor=confirmed?Accent:Muted;
        // The rebind message replaces the one chosen just before it, since rebinding confirms on a
        // single swipe.
        Status.Text=confirmed?"两次刷卡一致，可确认登记。":"第一次已读取，等待同一张卡再次确认。";if(!capture)Status.Text="已识别登记卡，可确认绑定此读卡器。";SaveAction.Enabled=confirmed;
    }
    /// <summary>
    /// Only removals matter. An empty path means every device went away, which drops all frames and
    /// any candidate; otherwise only that device's frame is dropped, and the candidate only if it
    /// came from that device.
    /// </summary>
    public void DeviceChanged(string path,bool removed){if(!removed)return;if(path.Length==0)frames.Clear();else frames.Remove(path);if(CandidateDevice is not null&&(path.Length==0||path==CandidateDevice)){ClearCandidate();Status.ForeColor=Color.FromArgb(166,55,42);Status.Text="读卡器已断开，请重新连接后刷同一张卡两次。";}}
    /// <summary>
    /// Flushes each frame, so a card number ending without a terminator can still complete, then
    /// drops a candidate whose last read is more than 30000 (in the units of now) old.
    /// </summary>
    public void Poll(long now){foreach(var pair in frames)Accept(pair.Key,pair.Value.Flush(now),now);if(CandidateDevice is not null&&now-CandidateAt>30000){ClearCandidate();Status.Text="确认超时，请重新刷卡。";}}
    /// <summary>
    /// Resets the match state and disables SaveAction, so a new double swipe must start from the
    /// beginning.
    /// </summary>
    private void ClearCandidate(){CandidateDevice=null;CandidateCard=null;CandidateAt=0;enrollment.Clear();SaveAction.Enabled=false;maskedCard.Text="尚未读取管理员卡";readerDevice.Text="专用 USB 读卡器";UpdateProgress(false);Status.ForeColor=Muted;}
    protected override void Dispose(bool disposing){if(disposing)logo.Image?.Dispose();base.Dispose(disposing);}
    /// <summary>
    /// Clears the candidate card and frames on close, so the card number is not left in this form
    /// after it closes.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e){ClearCandidate();frames.Clear();base.OnFormClosed(e);}
}
