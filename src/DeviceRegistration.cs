using System;
using System.Threading.Tasks;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal sealed class DeviceRegistration:Form
{
    static DeviceRegistration window;
    readonly TextBox deviceName;
    readonly TextBox registrationCode;
    readonly Label status;
    readonly Button register;
    readonly CheckBox consent;
    readonly FlowLayoutPanel mode;
    readonly Button oneTime;
    readonly Button persistent;
    bool temporary;
    readonly Label permission;
    bool busy;
    readonly Timer refreshTimer;

    internal static void Open()
    {
        if(window==null||window.IsDisposed)window=new DeviceRegistration();
        window.Show();
        window.Activate();
    }

    internal DeviceRegistration()
    {
        Text="QuietGuard · 이 PC 등록";ClientSize=new Size(550,545);MinimumSize=MaximumSize=Size;StartPosition=FormStartPosition.CenterScreen;Font=AppFonts.Create(10f,false);
        BackColor=QuietTheme.Background;ForeColor=QuietTheme.Text;Icon=SystemIcons.Shield;
        AutoScaleMode=AutoScaleMode.Dpi;AutoScaleDimensions=new SizeF(96f,96f);
        FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;QuietTheme.ApplyWindowFrame(this);
        var root=QuietTheme.Table(1,36,26,12,48,14,24,44,14,24,48,14,46,8,36,18,44,32);QuietTheme.Column(root,SizeType.Percent,100);root.Padding=new Padding(26,22,26,20);Controls.Add(root);
        root.Controls.Add(QuietTheme.Label("이 PC 등록",20,QuietTheme.Text,true),0,0);
        root.Controls.Add(QuietTheme.Label("담당자에게 받은 코드로 연결하세요.",10,QuietTheme.Muted,false),0,1);
        temporary=!AdminConnection.HasPersistentRegistration();
        mode=new FlowLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty,WrapContents=false};
        oneTime=ModeButton("일회성 지원");persistent=ModeButton("지속 연결");oneTime.Margin=new Padding(0,0,12,0);
        mode.Controls.Add(oneTime);mode.Controls.Add(persistent);mode.Enabled=temporary;root.Controls.Add(mode,0,3);
        oneTime.Click+=delegate{SelectMode(true);};persistent.Click+=delegate{SelectMode(false);};
        root.Controls.Add(QuietTheme.Label("PC 이름",10,QuietTheme.Muted,false),0,5);
        deviceName=Input(Environment.MachineName);deviceName.MaxLength=100;root.Controls.Add(CenteredInput(deviceName),0,6);
        root.Controls.Add(QuietTheme.Label("등록 코드 · 숫자 6자리",10,QuietTheme.Muted,false),0,8);
        registrationCode=Input("");registrationCode.MaxLength=40;registrationCode.CharacterCasing=CharacterCasing.Upper;registrationCode.Font=AppFonts.Create(12f,true);
        root.Controls.Add(CenteredInput(registrationCode),0,9);
        permission=QuietTheme.Label("",10,QuietTheme.Muted,false);permission.AutoEllipsis=false;root.Controls.Add(permission,0,11);
        consent=new CheckBox{Dock=DockStyle.Fill,Margin=Padding.Empty,ForeColor=QuietTheme.Text,AutoSize=false};
        root.Controls.Add(consent,0,13);
        register=QuietTheme.Button("동의하고 등록",true);register.Enabled=false;
        consent.CheckedChanged+=delegate{RefreshRegister();};registrationCode.TextChanged+=delegate{RefreshRegister();};deviceName.TextChanged+=delegate{RefreshRegister();};
        register.Click+=async delegate{await Register();};
        var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty,WrapContents=false};
        register.Dock=DockStyle.None;register.Size=new Size(180,44);actions.Controls.Add(register);
        actions.Layout+=delegate{int left=Math.Max(0,(actions.ClientSize.Width-register.Width)/2);if(actions.Padding.Left!=left)actions.Padding=new Padding(left,0,0,0);};
        root.Controls.Add(actions,0,15);
        status=QuietTheme.Label("",9,QuietTheme.Muted,false);status.AutoEllipsis=false;root.Controls.Add(status,0,16);
        UpdateMode();
        AcceptButton=register;FormClosing+=delegate(object sender,FormClosingEventArgs e){if(busy)e.Cancel=true;};

        refreshTimer=new Timer{Interval=1000};refreshTimer.Tick+=delegate{if(!busy){mode.Enabled=!AdminConnection.HasPersistentRegistration()&&!SupportAccess.Exists;RefreshRegister();}};refreshTimer.Start();
        FormClosed+=delegate{refreshTimer.Dispose();};
    }
    static TextBox Input(string value)
    {
        return new TextBox{Text=value,Dock=DockStyle.Fill,Margin=new Padding(0,3,0,0),BackColor=QuietTheme.Raised,ForeColor=QuietTheme.Text,BorderStyle=BorderStyle.FixedSingle};
    }
    static Button ModeButton(string text)
    {
        Button button=QuietTheme.Button(text,false);button.Dock=DockStyle.None;button.Size=new Size(238,48);button.AccessibleRole=AccessibleRole.RadioButton;return button;
    }
    void SelectMode(bool value)
    {
        if(busy||!mode.Enabled||temporary==value)return;
        temporary=value;consent.Checked=false;UpdateMode();
    }

    static Control CenteredInput(TextBox input)
    {
        Control frame=QuietTheme.InputFrame(input);frame.Padding=new Padding(12,0,12,0);input.Dock=DockStyle.None;input.Anchor=AnchorStyles.None;
        frame.Layout+=delegate{input.SetBounds(12,Math.Max(0,(frame.ClientSize.Height-input.PreferredHeight)/2),Math.Max(1,frame.ClientSize.Width-24),input.PreferredHeight);};
        return frame;
    }

    internal static string NormalizeCode(string value)
    {
        if(value==null||value.Length>40)return null;
        string normalized=value.Trim().Replace(" ","").Replace("-","").ToUpperInvariant();
        return Regex.IsMatch(normalized,@"\A(?:[0-9]{6}|[A-F0-9]{16})\z")?normalized:null;
    }

    async Task Register()
    {
        string name=deviceName.Text.Trim();string code=NormalizeCode(registrationCode.Text);
        if(!consent.Checked||string.IsNullOrWhiteSpace(name)||name.Length>100||code==null){status.Text="PC 이름, 등록 코드, 연결 동의를 확인하세요.";return;}
        bool support=Temporary;
        if(SupportAccess.Exists){status.Text="진행 중인 일회성 지원을 먼저 종료하세요.";return;}
        if(AdminConnection.HasPersistentRegistration()&&MessageBox.Show("이미 등록된 PC입니다. 새 코드를 등록하면 기존 연결 정보가 바뀔 수 있습니다. 계속할까요?","QuietGuard",MessageBoxButtons.YesNo,MessageBoxIcon.Exclamation)!=DialogResult.Yes)return;
        busy=true;register.Enabled=false;deviceName.Enabled=false;registrationCode.Enabled=false;consent.Enabled=false;mode.Enabled=false;status.Text="이 PC를 등록하고 있습니다.";
        try
        {
            string deviceLabel=await Task.Run(delegate{return AdminConnection.Register(name,code,support);});
            registrationCode.Clear();consent.Checked=false;code=null;
            status.Text=support?"일회성 지원 준비 완료. 담당자의 접속 요청을 PC에서 승인하세요.":deviceLabel+" 등록 완료. 웹에서 이 PC를 선택할 수 있습니다.";
        }
        catch(Exception error){status.Text=error.Message;}
        finally
        {
            busy=false;deviceName.Enabled=true;registrationCode.Enabled=true;consent.Enabled=true;
            mode.Enabled=!AdminConnection.HasPersistentRegistration()&&!SupportAccess.Exists;
            if(AdminConnection.HasPersistentRegistration()){temporary=false;UpdateMode();}
            code=null;RefreshRegister();
        }
    }
    bool Temporary
    {
        get{return temporary;}
    }
    void UpdateMode()
    {
        permission.Text=Temporary?"30분 안에 1회 지원 · 접속 시 직접 승인\n연결을 끊으면 종료됩니다.":"등록한 담당자가 이후에도 원격 연결할 수 있습니다.";
        consent.Text=Temporary?"이 담당자의 원격 지원에 동의합니다.":"이 담당자의 지속적인 원격 연결에 동의합니다.";
        RefreshMode();RefreshRegister();
    }
    void RefreshMode()
    {
        oneTime.Text=temporary?"✓ 일회성 지원":"일회성 지원";persistent.Text=temporary?"지속 연결":"✓ 지속 연결";
        oneTime.BackColor=temporary?QuietTheme.Accent:QuietTheme.Surface;persistent.BackColor=temporary?QuietTheme.Surface:QuietTheme.Accent;
        oneTime.AccessibleDescription=temporary?"선택됨":"선택 안 됨";persistent.AccessibleDescription=temporary?"선택 안 됨":"선택됨";
    }
    void RefreshRegister()
    {
        if(!ModuleRuntime.Has("remote")){temporary=false;mode.Enabled=false;RefreshMode();permission.Text="설치된 기능과 PC에서 허용한 권한으로 관리합니다.";consent.Text="이 담당자의 PC 관리 등록에 동의합니다.";}
        register.Enabled=!busy&&!SupportAccess.Exists&&consent.Checked&&!string.IsNullOrWhiteSpace(deviceName.Text)&&NormalizeCode(registrationCode.Text)!=null;
    }
}
