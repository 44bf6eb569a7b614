/*
 * Builds a scrollable page that sets up a Basalt server. The page collects a model, a models
 * folder, ports, an optional LAN/VPN address with a client list, and an autostart choice. It
 * checks and applies these through BasaltServerKit and also starts and stops the saved setup,
 * exports client markdown, copies the key and opens the local panel. Plan reads the controls into
 * one record, CheckAsync inspects that record and shows a summary, and ApplyAsync reuses that
 * check before confirming and running. A two-second timer and Session.BusyChanged both call
 * Refresh, which keeps the status line and button states current. Long jobs go through
 * Session.RunAsync.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SeldeVia.Core;
using static SeldeVia.Core.Lang;
using SeldeVia.Kits;

namespace SeldeVia.Views;
internal sealed class BasaltServerView:ScrollViewer
{
    protected override Type StyleKeyOverride => typeof(ScrollViewer);
    private Window? Owner=>TopLevel.GetTopLevel(this) as Window;
    /// <summary>
    /// _loaded keeps Load to the first attach, _suggested keeps the folder suggestion to one try,
    /// and _hasConfig becomes true only when a saved config is read, which gates start, export and
    /// key copy.
    /// </summary>
    private readonly ComboBox _model;private readonly TextBox _data,_port,_networkPort;private readonly ComboBox _address;private readonly TextBox _clients;private readonly CheckBox _network,_autoStart;private readonly TextBlock _plan,_status;private readonly StackPanel _networkFields;private readonly Button _apply,_start,_stop,_export,_key,_panel;private readonly DispatcherTimer _timer=new(){Interval=TimeSpan.FromSeconds(2)};private bool _suggested,_loaded,_hasConfig;
    /// <summary>
    /// Ports default to 8081 and 8080 until Load replaces them with saved values.
    /// </summary>
    public BasaltServerView(){_model=new(){ItemsSource=BasaltKit.Models,SelectedIndex=0,MinWidth=250};_data=new(){Classes={"field"}};_port=new(){Text="8081",Width=66,Classes={"field"}};_networkPort=new(){Text="8080",Width=66,Classes={"field"}};_address=new(){MinWidth=138};_clients=new(){MinWidth=200,Classes={"field"}};_network=new();_autoStart=new();_plan=Ui.Note("");_status=Ui.Note("");AutomationProperties.SetName(_data,T("ПАПКА МОДЕЛЕЙ"));AutomationProperties.SetName(_model,T("МОДЕЛИ"));_plan.TextWrapping=_status.TextWrapping=TextWrapping.Wrap;_plan.IsVisible=false;_network.Content=Ui.Text("ДОСТУП В LAN / VPN");_autoStart.Content=Ui.Text("ЗАПУСКАТЬ ПРИ ВХОДЕ В WINDOWS");
        _networkFields=Ui.VStack(8,Spaced(Ui.HStack(8,Ui.Label("IPv4 сервера"),_address),Ui.HStack(8,Ui.Label("Порт клиентов"),_networkPort)),Ui.Label("IPv4 клиентов через запятую"),_clients,Ui.Note("Клиенты получают доступ к API из списка адресов. Панель Basalt открывается на сервере. Для удалённых клиентов используй частную VPN."));
        // The checkbox starts unchecked, so the network fields start hidden and follow the
        // checkbox from then on.
        _network.IsCheckedChanged+=(_,_)=>_networkFields.IsVisible=_network.IsChecked==true;_networkFields.IsVisible=false;
        // The panel button takes its port from the saved config, not from the port box, so unsaved
        // edits do not change the URL.
        _apply=Button("УСТАНОВИТЬ И ЗАПУСТИТЬ",ApplyAsync,"run");_start=Button("ЗАПУСТИТЬ СОХРАНЁННЫЙ",()=>Run("ЗАПУСТИТЬ BASALT",(_,_,ct)=>BasaltServerKit.StartAsync(ct)));_stop=Button("ОСТАНОВИТЬ",()=>Run("ОСТАНОВИТЬ BASALT",(_,_,ct)=>BasaltServerKit.StopAsync(ct)));_export=Button("СОХРАНИТЬ MD ДЛЯ КЛИЕНТА",ExportAsync);_key=Button("КОПИРОВАТЬ КЛЮЧ",CopyKeyAsync);_panel=Button("ПАНЕЛЬ НА СЕРВЕРЕ",()=>Run("ОТКРЫТЬ ПАНЕЛЬ",(_,_,_)=>{Exec.Open("http://127.0.0.1:"+BasaltServerKit.Saved().Port+"/");return Task.CompletedTask;}));
        var pick=Button("ВЫБРАТЬ ПАПКУ",PickAsync);Grid.SetColumn(pick,1);
        var content=Ui.VStack(10,Ui.Text("СЕРВЕР BASALT","big"),Ui.Card("МОДЕЛЬ И ПАПКА",Ui.VStack(8,new Grid{ColumnDefinitions=new("*,Auto"),ColumnSpacing=8,Children={_data,pick}},Spaced(_model,Ui.HStack(8,Ui.Label("Порт Basalt"),_port)),Ui.Note("Проверка покажет размер загрузки и свободное место. Размещение весов и кэша определяет выбранная модель в Basalt.")),null,null,ProductMarks.Icon("basalt")),Ui.Card("ДОСТУП",Ui.VStack(8,Spaced(_network,_autoStart),_networkFields)),Ui.Card("РАЗВЁРТЫВАНИЕ",Ui.VStack(8,_plan,Ui.Wrap(Button("ПРОВЕРИТЬ ПЛАН",InspectAsync),_apply,_start,_stop),_status)),Ui.Card("КЛИЕНТЫ",Ui.Wrap(_export,_key,_panel)));content.Margin=new(18,14);Content=content;HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
        // Every attach restarts polling and refreshes at once, while Load runs only on the first
        // attach. The folder suggestion runs only while the folder box is still empty. Detaching
        // stops the timer so a hidden page does not poll.
        _timer.Tick+=(_,_)=>Refresh();Session.BusyChanged+=Refresh;AttachedToVisualTree+=async(_,_)=>{if(!_loaded){Load();_loaded=true;}_timer.Start();Refresh();if(!_suggested&&string.IsNullOrWhiteSpace(_data.Text)){_suggested=true;await SuggestAsync();}};DetachedFromVisualTree+=(_,_)=>_timer.Stop();}
    /// <summary>
    /// Button turns an async handler into the plain callback Ui.Btn expects. Spaced lays controls
    /// out in a wrap panel with 16 horizontal and 8 vertical spacing.
    /// </summary>
    private static Button Button(string text,Func<Task> action,string? style=null)=>Ui.Btn(text,()=>action(),style);private static WrapPanel Spaced(params Control[] controls){var panel=Ui.Wrap(controls);panel.ItemSpacing=16;panel.LineSpacing=8;return panel;}private void ShowPlan(string text){_plan.Text=text;_plan.IsVisible=true;}
    /// <summary>
    /// Addresses are loaded first so a saved address can be selected. If the saved address is no
    /// longer listed, the selection clears while the network box stays checked, so Plan asks for an
    /// address again. An unknown model file falls back to the first model. Errors appear in the
    /// plan area.
    /// </summary>
    private void Load(){string[] addresses=BasaltServerKit.Addresses();_address.ItemsSource=addresses;try{var saved=BasaltServerKit.Saved();if(saved==null)return;_hasConfig=true;_data.Text=saved.Data;_port.Text=saved.Port.ToString();_networkPort.Text=saved.NetworkPort.ToString();_model.SelectedItem=BasaltKit.Models.FirstOrDefault(model=>model.File==saved.ModelFile)??BasaltKit.Models[0];_clients.Text=string.Join(", ",saved.Clients??[]);_address.SelectedItem=addresses.Contains(saved.Address)?saved.Address:null;_network.IsChecked=!string.IsNullOrEmpty(saved.Address);_autoStart.IsChecked=saved.AutoStart;}catch(Exception error){ShowPlan(error.Message);}}
    /// <summary>
    /// Status shows ready or starting while running, the stored error on "failed", and stopped
    /// otherwise. Apply needs an idle session and neither server running, and Start also needs a
    /// saved config. The panel button is enabled only once the phase is "ready".
    /// </summary>
    private void Refresh(){bool running=BasaltServerKit.Running;var state=BasaltServerKit.Status();_status.Text=running?T(state.Phase=="ready"?"Сервер готов":"Сервер запускается"):state.Phase=="failed"?state.Error!:T("Сервер остановлен");_apply.IsEnabled=!Session.Busy&&!running&&!BasaltKit.Running;_start.IsEnabled=_apply.IsEnabled&&_hasConfig;_stop.IsEnabled=running&&!Session.Busy;_export.IsEnabled=_key.IsEnabled=_hasConfig&&!Session.Busy;_panel.IsEnabled=running&&state.Phase=="ready";}
    /// <summary>
    /// The folder box is checked again after the await, so a folder the user typed meanwhile is
    /// kept.
    /// </summary>
    private async Task SuggestAsync(){try{var volume=await LocalAiStorage.SuggestAsync(CancellationToken.None);if(volume!=null&&string.IsNullOrWhiteSpace(_data.Text))_data.Text=volume.Folder;}catch(Exception error){ShowPlan(error.Message);}}
    private async Task PickAsync(){if(Owner is{}owner&&await Dialogs.PickFolder(owner,T("ПАПКА МОДЕЛЕЙ"))is{}folder)_data.Text=folder;}
    private BasaltServerKit.Plan Plan(){bool useNetwork=_network.IsChecked==true;if(!int.TryParse(_port.Text,out int port)||!int.TryParse(_networkPort.Text,out int networkPort))throw new InvalidOperationException(T("Укажи порты от 1 до 65535."));if(useNetwork&&_address.SelectedItem is not string)throw new InvalidOperationException(T("Выбери IPv4 этого ПК и укажи IPv4 хотя бы одного клиента LAN или VPN."));return new((_data.Text??""),((BasaltKit.Model)_model.SelectedItem!).File,port,useNetwork?_address.SelectedItem!.ToString()!:"",networkPort,
    (_clients.Text??"").Split([',',' ','\r','\n'],StringSplitOptions.RemoveEmptyEntries),_autoStart.IsChecked==true);}
    /// <summary>
    /// The returned bool reports whether the session run succeeded, and ApplyAsync reloads only on
    /// true.
    /// </summary>
    private Task<bool> Run(string title,Func<Progress,Action<bool>,CancellationToken,Task>work) =>Session.RunAsync(T(title),work);
    /// <summary>
    /// Returns null when Plan throws, when the run does not succeed or when no result was produced.
    /// Sizes are divided by 1e9, so 4_500_000_000 bytes shows as 4.5 GB. InspectAsync runs the same
    /// check and discards its result.
    /// </summary>
    private async Task<BasaltServerKit.Check?> CheckAsync(){BasaltServerKit.Plan plan;BasaltServerKit.Check? result=null;try{plan=Plan();if(!await Run("ПРОВЕРИТЬ ПЛАН",async(_,_,ct)=>result=await BasaltServerKit.InspectAsync(plan,ct)))return null;}catch(Exception error){ShowPlan(error.Message);return null;}if(result==null)return null;ShowPlan(F("{0} · {1:N1} ГБ весов · {2:N1} ГБ свободно\n{3}\n{4}",result.Model.Name,result.Weights.Size/1_000_000_000.0,result.Free/1_000_000_000.0,result.Gpu,result.Plan.Api.AbsoluteUri));return result;}private async Task InspectAsync()=>await CheckAsync();
    /// <summary>
    /// The confirmation repeats the plan summary just shown, and adds the firewall note only when
    /// an address is set. After a successful run, Load re-reads the saved config so _hasConfig
    /// turns on. Refresh runs either way.
    /// </summary>
    private async Task ApplyAsync(){if(Owner is not{}owner||await CheckAsync()is not{}check)return;string text=_plan.Text+"\n\n"+T("Подготовить зависимости и модель, запустить Basalt и проверить генерацию?");if(check.Plan.Address.Length>0)text+="\n"+F("Брандмауэр Windows разрешит API для следующих IPv4: {0}.",string.Join(", ",check.Plan.Clients));if(!await Dialogs.Confirm(owner,text,"УСТАНОВИТЬ И ЗАПУСТИТЬ",false))return;if(await Run("УСТАНОВИТЬ И ЗАПУСТИТЬ",(progress,stoppable,ct)=>BasaltServerKit.ApplyAsync(check.Plan,Session.Settings,progress,stoppable,ct)))Load();Refresh();}
    /// <summary>
    /// The markdown is built from the saved config, not from the current form, and the written path
    /// is logged.
    /// </summary>
    private async Task ExportAsync(){if(Owner is not{}owner||await Dialogs.SaveFile(owner,T("СОХРАНИТЬ MD ДЛЯ КЛИЕНТА"),"Basalt-client.md","md","Markdown")is not{}path)return;Session.Quick(T("СОХРАНИТЬ MD ДЛЯ КЛИЕНТА"),()=>{SafeFile.WriteAllText(path,BasaltServerKit.ClientMarkdown(BasaltServerKit.Saved()));Log.Ok(path);});}
    /// <summary>
    /// Errors from reading the key or from setting the clipboard are shown as a notification
    /// instead of being thrown.
    /// </summary>
    private async Task CopyKeyAsync(){if(Owner?.Clipboard is not{}clipboard)return;try{await clipboard.SetTextAsync(BasaltServerKit.ReadKey());Session.Notify(T("Ключ скопирован."),Level.Ok);}catch(Exception error){Session.Notify(error.Message,Level.Bad);}}
}
