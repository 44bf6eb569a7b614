/*
 * Builds one of four scrollable WSL management pages, picked by the constructor string, and wires
 * its buttons to WslKit, WslLinuxKit, HypervisorKit and elevated processes. Each action button is
 * made through Button, which records it so Refresh can disable all of them while Session is busy
 * and re-read the WSL folder text and the installed distribution list. A click usually goes
 * through Selected, which resolves the chosen distribution, then Confirm, which asks in a dialog,
 * then Run, which hands the work and its cancellation token to Session.RunAsync. The Session and
 * the settings object are shared with the rest of the program.
 */
using Avalonia.Controls;

using Avalonia.Controls.Primitives;

using Avalonia.Data;

using Avalonia.Layout;

using Avalonia.Media;

using Avalonia.Platform.Storage;

using SeldeVia.Core;

using SeldeVia.Kits;

namespace SeldeVia.Views;

/// <summary>
/// One instance shows a single page, so controls held in fields are placed only in the tree of the
/// page that uses them.
/// </summary>
public sealed class WslView:ScrollViewer
{
/// <summary>
/// Without this override the derived type would be its own style key and would not pick up the
/// ScrollViewer theme and template.
/// </summary>
protected override Type StyleKeyOverride => typeof(ScrollViewer);
public WslView(string page)
{
_settings=Session.Settings;
// Any value other than the three named pages falls through to the engine page.
Content=page switch
{
"distros"=>Distros(),
"linux"=>Linux(),
"hypervisor"=>Hypervisor(),
_=>Engine()
};
if(Content is Control c){c.Margin=new Avalonia.Thickness(18,14);}
HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled;
// Refresh runs on session refreshes, busy changes and each attach to the visual tree; Refresh
// itself skips the work while the view is not effectively visible.
Session.Refresh+=Refresh;
Session.BusyChanged+=Refresh;
AttachedToVisualTree+=(_,_)=>Refresh();
}

/// <summary>
/// Null while the view is detached or hosted outside a Window; the handlers that need a dialog then
/// return without doing anything.
/// </summary>
Window? Owner=>TopLevel.GetTopLevel(this)as Window;

readonly Settings _settings;

/// <summary>
/// Filled by Button as the page is built; Refresh toggles IsEnabled on every entry.
/// </summary>
readonly List<Button>_commands=[];

/// <summary>
/// Shows the text returned by WslKit.Root for the current settings; set in Refresh.
/// </summary>
readonly TextBlock _root=Ui.Note("");

/// <summary>
/// Items and selection come only from Refresh; Selected reads the chosen name back when a button is
/// pressed.
/// </summary>
readonly ComboBox _distro=new(){MinWidth=210,PlaceholderText="Дистрибутив"};

readonly TextBox _name=new(){MinWidth=200,PlaceholderText="Имя нового дистрибутива"};

readonly TextBox _username=new(){MinWidth=170,PlaceholderText="Пользователь Linux"};

readonly TextBox _shell=new(){Width=160,Text="/bin/bash"};

readonly TextBox _password=new(){MinWidth=170,PasswordChar='●',PlaceholderText="Пароль (необязательно)"};

readonly CheckBox _sudo=new(){Content="Группа sudo / wheel"};

readonly CheckBox _defaultUser=new(){Content="Пользователь по умолчанию"};

readonly TextBox _extra=new(){MinWidth=210,PlaceholderText="Имена пакетов"};

readonly TextBox _mirror=new(){MinWidth=210,PlaceholderText="Зеркало Ubuntu (URL)"};

/// <summary>
/// RunPackages turns "update", or no selection, into "none"; the other two values pass through
/// unchanged.
/// </summary>
readonly ComboBox _upgrade=new(){ItemsSource=new[]{"update","upgrade","full-upgrade"},SelectedIndex=0};

readonly CheckBox _ipv4=new(){Content="IPv4 для APT"};

readonly CheckBox _recommends=new(){Content="Рекомендуемые пакеты"};

readonly CheckBox _allowShutdown=new(){Content=Lang.T("При блокировке VHDX разрешить остановку всех дистрибутивов")};

readonly CheckBox _updateBeforeRestore=new(){Content=Lang.T("Обновить движок перед восстановлением")};

/// <summary>
/// Range 0 to 20. If the value is null, RunPackages falls back to the same default of 3.
/// </summary>
readonly NumericUpDown _retries=new()
{Minimum=0,Maximum=20,Value=3,FormatString="0",Classes={"compact"}};

/// <summary>
/// Range 1 to 300 seconds. If the value is null, RunPackages falls back to 20.
/// </summary>
readonly NumericUpDown _timeout=new()
{Minimum=1,Maximum=300,Value=20,FormatString="0",Classes={"compact"}};

StackPanel Engine()=>Ui.VStack(12,Ui.Text("ДВИЖОК WSL","big"),Ui.Card("ПАПКА WSL",Ui.VStack(8,_root,
Ui.Wrap(
Button("ВЫБРАТЬ ПАПКУ",PickRootAsync),
Button("ВЕРНУТЬ WSL ИЗ ПАПКИ",RestoreAsync)),
_updateBeforeRestore)),

Ui.Card("ДВИЖОК",Ui.Wrap(
Button("СОСТОЯНИЕ",()=>Run("СОСТОЯНИЕ",async ct=>{await HypervisorKit.StatusAsync(ct);await WslKit.RunAsync(ct,"--version");await WslKit.RunAsync(ct,"--status");})),
Button("ВКЛЮЧИТЬ WSL",EnableAsync),
Button("ОБНОВИТЬ WSL",UpdateAsync),
Button("ОСТАНОВИТЬ WSL",()=>Confirm("ОСТАНОВИТЬ WSL","Завершить все дистрибутивы и работающие в них задачи?",ct=>WslKit.RunAsync(ct,"--shutdown"))))),

Ui.Card("НАСТРОЙКИ WSL",Ui.Wrap(
Button("ВЕРНУТЬ .WSLCONFIG",()=>PutConfigAsync(false)),
Button("СОХРАНИТЬ .WSLCONFIG",()=>PutConfigAsync(true)),
Button("ПРЕСЕТ 8 ГБ / 4 CPU",()=>Confirm("ПРЕСЕТ 8 ГБ / 4 CPU","Сохранить прежний .wslconfig и применить пресет? Изменения вступят в силу после перезапуска WSL.",_=>{WslKit.ApplyHostPreset();return Task.CompletedTask;})))));

StackPanel Distros()
{
// Local to this page and read only by the install button; its suggestions come from
// WslKit.OnlineDistros.
var online=new AutoCompleteBox{ItemsSource=WslKit.OnlineDistros,Text="Debian",MinWidth=210,PlaceholderText=Lang.T("Имя из каталога WSL")};
return Ui.VStack(12,Ui.Text("ДИСТРИБУТИВЫ","big"),
Ui.Card("УСТАНОВКА",Ui.VStack(8,_root,
Ui.Wrap(online,Button("ДОСТУПНЫЕ ДИСТРИБУТИВЫ",()=>Run("ДОСТУПНЫЕ ДИСТРИБУТИВЫ",ct=>WslKit.RunAsync(ct,"--list","--online")))),
Ui.Wrap(_name,Button("УСТАНОВИТЬ",()=>{
// An empty new name falls back to the catalog name: with "Debian" and a blank name box, the
// distribution is installed as "Debian".
var source=online.Text?.Trim()??"";
var name=NewName();
if(name.Length==0){name=source;}
return Confirm("УСТАНОВИТЬ",Lang.F("Установить {0} с именем {1} без первого запуска?",source,name),
ct=>WslKit.InstallAsync(_settings,source,name,ct));
}),Button("ИМПОРТИРОВАТЬ ФАЙЛ",ImportAsync)))),
Ui.Card("УСТАНОВЛЕННЫЕ ДИСТРИБУТИВЫ",Ui.VStack(8,_distro,_allowShutdown,Ui.Wrap(
Button("КОПИЯ TAR",()=>Selected("КОПИЯ TAR",async(d,ct)=>Log.Ok(await WslKit.ExportAsync(_settings,d,false,ct)))),
Button("КОПИЯ VHDX",()=>{var allow=_allowShutdown.IsChecked==true;return Selected("КОПИЯ VHDX",async(d,ct)=>Log.Ok(await WslKit.ExportAsync(_settings,d,true,ct,allow)),"Остановить выбранный дистрибутив и создать копию VHDX?");}),
Button("КЛОНИРОВАТЬ",()=>{var n=NewName();return Selected("КЛОНИРОВАТЬ",(d,ct)=>WslKit.CloneAsync(_settings,d,n,ct));}),
Button("ПЕРЕНЕСТИ В ПАПКУ WSL",()=>{var allow=_allowShutdown.IsChecked==true;return Selected("ПЕРЕНЕСТИ В ПАПКУ WSL",(d,ct)=>WslKit.MoveAsync(_settings,d,ct,allow),"Переместить диск и остановить выбранный дистрибутив?");}),
Button("ОСТАНОВИТЬ",()=>Selected("ОСТАНОВИТЬ",(d,ct)=>WslKit.RunAsync(ct,"--terminate",d.Name))),
Button("ПО УМОЛЧАНИЮ",()=>Selected("ПО УМОЛЧАНИЮ",(d,ct)=>WslKit.RunAsync(ct,"--set-default",d.Name))),
Button("УДАЛИТЬ ПОСЛЕ КОПИИ",()=>{var allow=_allowShutdown.IsChecked==true;return Selected("УДАЛИТЬ ПОСЛЕ КОПИИ",(d,ct)=>WslKit.RemoveAsync(_settings,d,ct,allow),"Создать копию VHDX и удалить зарегистрированный дистрибутив?");},"danger"))))
);
}

StackPanel Linux()
{
// The Linux page translates these placeholders and labels as it is built; the fields start with
// untranslated text.
foreach(var field in new[]{_username,_password,_extra,_mirror}){field.PlaceholderText=Lang.T(field.PlaceholderText!);}
foreach(var box in new[]{_sudo,_defaultUser,_ipv4,_recommends}){box.Content=Lang.T((string)box.Content!);}
return Ui.VStack(12,Ui.Text("НАСТРОЙКА LINUX","big"),_distro,

Ui.Card("ПОЛЬЗОВАТЕЛЬ LINUX",Ui.VStack(8,
OptionsRow(_username,_shell,_password),
OptionsRow(_sudo,_defaultUser,Button("СОХРАНИТЬ ПОЛЬЗОВАТЕЛЯ",AccountAsync)))),

Ui.Card("ПАКЕТЫ",Ui.VStack(8,
OptionsRow(_upgrade,Button("ОБНОВИТЬ",()=>RunPackages("ОБНОВИТЬ ПАКЕТЫ","",null))),
OptionsRow(Ui.VStack(0,_ipv4,_recommends),
LabeledNumber("Повторы APT",_retries),
LabeledNumber("Тайм-аут APT, с",_timeout)),
_mirror,
Ui.Wrap(LinuxButton("БАЗОВЫЙ","base"),LinuxButton("МЕДИА","media"),LinuxButton("КОНТЕЙНЕРЫ","containers"),
LinuxButton("СИНХРОНИЗАЦИЯ","sync")),
OptionsRow(_extra,Button("УСТАНОВИТЬ ПАКЕТЫ",()=>RunPackages("УСТАНОВИТЬ ПАКЕТЫ","",_extra.Text))))),

Ui.Card("ПРЕСЕТЫ ОБОЛОЧКИ",Ui.Wrap(
PresetButton("Micro","micro"),
PresetButton("Midnight Commander","mc"),
PresetButton("Neovim Lite","neovim"),
PresetButton("LazyVim","lazyvim"))));
}

/// <summary>
/// Wraps the controls with fixed spacing and centres each one vertically, so text boxes, checkboxes
/// and buttons line up in a row.
/// </summary>
static WrapPanel OptionsRow(params Control[]controls)
{
var panel=Ui.Wrap(controls);
panel.ItemSpacing=8;
panel.LineSpacing=4;
foreach(var control in controls){control.VerticalAlignment=VerticalAlignment.Center;}
return panel;
}

static StackPanel LabeledNumber(string label,NumericUpDown input)
{
input.HorizontalAlignment=HorizontalAlignment.Left;
// Gives the numeric box an accessible name, because the visible label is a separate note and is
// not linked to the input.
Avalonia.Automation.AutomationProperties.SetName(input,Lang.T(label));
return Ui.VStack(3,Ui.Note(label),input);
}

Task AccountAsync()
{
var username=_username.Text?.Trim()??"";
var shell=_shell.Text?.Trim()??"";
// The password is copied and then cleared from the box at once, so it does not stay in the field
// even if the user cancels the confirmation.
var password=_password.Text;
_password.Clear();
var admin=_sudo.IsChecked==true;
var primary=_defaultUser.IsChecked==true;
// Making the user the default adds a restart to the prompt, matching what the chosen work will do
// to the selected distribution.
return Selected("СОХРАНИТЬ ПОЛЬЗОВАТЕЛЯ",(d,ct)=>WslLinuxKit.AccountAsync(d,username,shell,admin,primary,password,ct),
primary?"Настроить пользователя и перезапустить выбранный дистрибутив?":"Настроить пользователя выбранного дистрибутива?");
}

/// <summary>
/// An empty set and a null extra, as the ОБНОВИТЬ button passes, send only the upgrade choice and
/// the APT options. The install button passes the extra text as it stands, without trimming.
/// </summary>
Task RunPackages(string title,string set,string?extra=null)
{
var selected=_upgrade.SelectedItem as string;
// Only "upgrade" and "full-upgrade" are passed by name, so "update" and no selection both become
// "none".
var options=new WslLinuxKit.PackageOptions(selected is "upgrade" or "full-upgrade"?selected!:"none",
_ipv4.IsChecked==true,(int)(_retries.Value??3),
(int)(_timeout.Value??20),_mirror.Text,
_recommends.IsChecked==true);
return Selected(title,(d,ct)=>WslLinuxKit.PackagesAsync(d,set,extra,options,ct),
"Применить выбранные операции с пакетами в этом дистрибутиве?");
}

Button PresetButton(string title,string preset)
=>Button(title,()=>Selected(title,(d,ct)=>WslKit.LinuxPresetAsync(d,preset,ct),
"Применить пресет в профиле пользователя дистрибутива?"));

Button LinuxButton(string title,string set)
=>Button(title,()=>RunPackages(title,set));

StackPanel Hypervisor()=>Ui.VStack(12,Ui.Text("ГИПЕРВИЗОР","big"),
Ui.Card("ДИАГНОСТИКА",Ui.Wrap(Button("СОСТОЯНИЕ",()=>
Run("СОСТОЯНИЕ",HypervisorKit.StatusAsync)))),

Ui.Card("РЕЖИМЫ",Ui.VStack(8,
Ui.Note("После изменения режима Windows потребуется перезагрузить. Выбор влияет на WSL 2, Hyper-V, Sandbox и сторонние ВМ."),
Ui.Wrap(HostButton("WSL И HYPER-V","wsl"),HostButton("СОСУЩЕСТВОВАНИЕ","coexist"),
HostButton("СТОРОННИЕ ВМ","native-vm")))),

Ui.Card("КОМПОНЕНТЫ",Ui.Wrap(
HostButton("ВКЛЮЧИТЬ HYPER-V","hyperv-on"),
HostButton("ВЫКЛЮЧИТЬ HYPER-V","hyperv-off"),
HostButton("ВКЛЮЧИТЬ SANDBOX","sandbox-on"),HostButton("ВЫКЛЮЧИТЬ SANDBOX","sandbox-off"),
HostButton("ВЕРНУТЬ КАК БЫЛО","restore"))));

/// <summary>
/// Re-launches this program's own executable elevated with "--hypervisor" and the action name. A
/// nonzero exit code is raised as a failure so Session reports it; success only logs a request to
/// reboot.
/// </summary>
Button HostButton(string text,string action)=>Button(text,async()=>
{
var window=Owner;if(window is null){return;}
// Environment.ProcessPath can be null; the button then does nothing.
var app=Environment.ProcessPath;if(app is null){return;}
if(!await Dialogs.Confirm(window,Lang.F("Применить «{0}»? Windows спросит права администратора. Закрой виртуальные машины перед изменением.",Lang.T(text)),text,true)){return;}
await Session.RunAsync(Lang.T(text),async(_,stop,_)=>
{
stop(false);
if(await Exec.RunElevatedAsync(app,"--hypervisor "+action)!=0)
{throw new InvalidOperationException(Lang.T("Настройки гипервизора не применены. Подробности в журнале."));}
Log.Info(Lang.T("Сохрани работу и перезагрузи Windows, чтобы применить изменения."));
});

},"small");

/// <summary>
/// Every action button must be created here so that it joins _commands; the default style is
/// "small".
/// </summary>
Button Button(string text,Func<Task>click,string style="small")
{
var result=Ui.Btn(text,()=>click(),style);
_commands.Add(result);
return result;
}

/// <summary>
/// Keeps the earlier selection if that distribution still exists, otherwise selects the first one.
/// If "Ubuntu" was selected and the list is now "Debian","Arch", "Debian" is selected; an empty
/// list leaves nothing selected.
/// </summary>
internal void Refresh()
{
if(!IsEffectivelyVisible){return;}
foreach(var c in _commands){c.IsEnabled=!Session.Busy;}
_root.Text=WslKit.Root(_settings);
var existing=_distro.SelectedItem as string;
var names=WslKit.Distros().Select(d=>d.Name).ToArray();
_distro.ItemsSource=names;
_distro.SelectedItem=names.Contains(existing)?existing:names.FirstOrDefault();
}

async Task PickRootAsync()
{
var window=Owner;
if(window is null)
{return;}
var pickedFolders=await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
{Title=Lang.T("ПАПКА WSL")});
// Only the first picked folder is used. A cancelled picker or a folder with no local path returns
// without any change.
var folder=pickedFolders.FirstOrDefault();
var path=folder?.TryGetLocalPath();
if(path is null){return;}
// ValidateRoot gets the root of the Windows system drive, for example "C:\", along with the picked
// path; the value it returns is stored under "wsl.root".
Session.Quick(Lang.T("ПАПКА WSL"),()=>_settings.SetFolder("wsl.root",
WslKit.ValidateRoot(path,Path.GetPathRoot(Environment.SystemDirectory))));
}

async Task ImportAsync()
{
var window=Owner;
if(window is null)
{return;}
var name=NewName();
// The name is checked before the picker opens, so an invalid name never leads to a file dialog.
if(!WslKit.IsDistroName(name))
{Session.Notify(Lang.T("Укажи новое имя дистрибутива."),Level.Note);return;}
var pickedFiles=await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
{Title=Lang.T("ИМПОРТИРОВАТЬ ФАЙЛ"),FileTypeFilter=
[new FilePickerFileType("WSL")
{Patterns=["*.wsl","*.tar","*.tar.gz","*.tar.xz","*.vhd","*.vhdx"]}]});
var file=pickedFiles.FirstOrDefault();
var path=file?.TryGetLocalPath();
if(path is not null)
{await Confirm("ИМПОРТИРОВАТЬ ФАЙЛ",Lang.F("Импортировать образ под именем {0}?\n{1}",name,path),
ct=>WslKit.ImportAsync(_settings,name,path,ct));}
}

string NewName()=>_name.Text?.Trim()??"";

async Task RestoreAsync()
{
var window=Owner;
if(window is null)
{return;}
// A failure while building the plan is shown as a notification and ends the restore before any
// dialog opens.
List<WslKit.Distro>plan;
try
{plan=WslKit.PlanRegister(_settings);}
catch(Exception error)
{Session.Notify(error.Message,Level.Bad);return;}
// The restore still goes on with an empty disk list as long as saved settings exist.
if(plan.Count==0&&!WslKit.HasSavedConfig(_settings))
{
await Dialogs.Info(window,Lang.T("В папке WSL нет незарегистрированных дисков или сохранённых настроек."));
return;
}
// The prompt lists the disk path of each planned distribution, one per line, under the question.
var prompt=Lang.T("Проверить движок, зарегистрировать эти диски и вернуть сохранённые настройки WSL?")+"\n\n"+string.Join('\n',plan.Select(d=>d.Disk));
if(!await Dialogs.Confirm(window,prompt,"ВЕРНУТЬ WSL ИЗ ПАПКИ",false)){return;}
var update=_updateBeforeRestore.IsChecked==true;
await Session.RunAsync(Lang.T("ВЕРНУТЬ WSL ИЗ ПАПКИ"),async(progress,stop,ct)=>
{
// An InvalidOperationException from the status check is taken to mean the engine is missing. It is
// then enabled, and the restore ends without registering disks, since Windows has to restart
// first.
try{await WslKit.RunAsync(ct,"--status");}
catch(InvalidOperationException)
{
stop(false);
var exit=await EnableEngineAsync();
// 3010 is the Windows installer code for success that needs a reboot, so it is accepted like 0.
if(exit!=0&&exit!=3010){throw new InvalidOperationException(Lang.F("WSL завершился с кодом {0}.",exit));}
Log.Info(Lang.T("Перезагрузи Windows и повтори восстановление WSL."));
return;
}
// A false result from the update stops the restore, as a failure, before any disk is registered.
if(update&&!await WslKit.UpdateAsync(progress,stop,ct)){throw new InvalidOperationException(Lang.T("WSL не обновлён."));}
await WslKit.RegisterAsync(_settings,plan,ct);
await WslKit.RestoreHostConfigAsync(_settings,ct);
});
}

/// <summary>
/// With capture true the current host configuration is saved to the WSL folder; with false it is
/// restored from there.
/// </summary>
Task PutConfigAsync(bool capture)
=>Confirm(capture?"СОХРАНИТЬ .WSLCONFIG":"ВЕРНУТЬ .WSLCONFIG",capture?
"Сохранить текущий .wslconfig и дистрибутив по умолчанию в папке WSL?":
"Восстановить настройки из папки WSL? Текущий .wslconfig будет сохранён рядом.",
ct=>
{
if(!capture){return WslKit.RestoreHostConfigAsync(_settings,ct);}
WslKit.SaveHostConfig(_settings);
return Task.CompletedTask;
});

Task UpdateAsync()=>Session.RunAsync(Lang.T("ОБНОВИТЬ WSL"),
async(progress,stop,ct)=>{if(!await WslKit.UpdateAsync(progress,stop,ct)){throw new InvalidOperationException(Lang.T("WSL не обновлён."));}});

/// <summary>
/// Runs the system's own wsl.exe elevated, enabling the engine without a distribution, and returns
/// its exit code for the callers to check against 0 and 3010.
/// </summary>
static Task<int> EnableEngineAsync()
=>Exec.RunElevatedAsync(Path.Combine(Environment.SystemDirectory,"wsl.exe"),"--install --no-distribution");

async Task EnableAsync()
{
var window=Owner;
if(window is null
||!await Dialogs.Confirm(window,Lang.T("Включить WSL без установки дистрибутива? Windows спросит права администратора."),
"ВКЛЮЧИТЬ WSL",false))
{return;}
await Session.RunAsync(Lang.T("ВКЛЮЧИТЬ WSL"),async(_,stop,_)=>
{
stop(false);
var exit=await EnableEngineAsync();
if(exit!=0&&exit!=3010){throw new InvalidOperationException(Lang.F("WSL завершился с кодом {0}.",exit));}
Log.Info(Lang.T("Если Windows предлагает перезагрузку, сохрани работу и перезагрузи компьютер."));
});
}

/// <summary>
/// The distribution is looked up again in the live list at click time, so a name that has since
/// disappeared gives a note instead of running the work.
/// </summary>
Task Selected(string title,Func<WslKit.Distro,CancellationToken,Task>work,string?prompt=null)
{
var found=WslKit.Distros().FirstOrDefault(d=>d.Name==_distro.SelectedItem as string);
if(found is null){Session.Notify(Lang.T("Выбери установленный дистрибутив."),Level.Note);return Task.CompletedTask;}
// Without a prompt the work starts at once. With one, the distribution name is added to the
// translated question.
return prompt is null?Run(title,ct=>work(found,ct))
:Confirm(title,Lang.T(prompt)+"\n"+found.Name,ct=>work(found,ct));
}

/// <summary>
/// Nothing runs if there is no owning window or the user declines. The prompt is translated here,
/// so callers pass untranslated text.
/// </summary>
async Task Confirm(string title,string prompt,Func<CancellationToken,Task>action)
{
var window=Owner;
if(window is not null&&await Dialogs.Confirm(window,Lang.T(prompt),title,false))
{await Run(title,action);}
}

/// <summary>
/// Only the cancellation token reaches the action; the progress and stop callbacks from Session are
/// ignored here.
/// </summary>
Task Run(string title,Func<CancellationToken,Task>action)=>
Session.RunAsync(Lang.T(title),(_,_,ct)=>action(ct));
}
