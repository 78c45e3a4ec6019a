/*
 * Hosts a web page in WebView2 beside a chosen DJ software window, reads deck zones of that window
 * with OCR, and pushes detection status into the page. The user picks a software profile and
 * window, then calibrates zones, which are saved as JSON per profile, executable path and deck
 * count. Receive accepts a catalog message from the page, and TestZones then marks which decks
 * read correctly. Once following starts, the timer's Tick captures the window, runs OCR on a
 * worker task, feeds DetectionEngine and calls Publish, which dispatches a CustomEvent into the
 * page. The shared generation counter lets async work drop stale results after any setting change,
 * and busy lets only one capture or OCR operation run at a time.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using DaldaRix.Core;

namespace DaldaRix;
sealed class BridgeForm : Form
{
  /// <summary>
  /// Shared options: camelCase names on write and case-insensitive names on read, used for
  /// calibration files, signal files, catalog tracks and the status payload.
  /// </summary>
  static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,PropertyNameCaseInsensitive=true};

  /// <summary>
  /// ToString returns Name, so the combo box shows the display name and Tick passes that same text
  /// to the engine.
  /// </summary>
  record SoftwareChoice(string Key,string Name){public override string ToString()=>Name;}

  readonly WebView2 web=new(){Dock=DockStyle.Fill,DefaultBackgroundColor=Color.FromArgb(12,14,22)};
  readonly ComboBox software=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=170};
  readonly ComboBox windows=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=260};
  readonly ComboBox decks=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=60};
  readonly ComboBox follow=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=125};
  readonly Label status=new(){Text="Choisissez votre logiciel puis sa fenêtre.",AutoSize=true,MaximumSize=new Size(400,0)};
  readonly Button start=new(){Text="Démarrer le suivi",AutoSize=true};
  /// <summary>
  /// Drives Tick every 1200 ms; it is started only at the end of a successful Initialize.
  /// </summary>
  readonly System.Windows.Forms.Timer timer=new(){Interval=1200};
  /// <summary>
  /// Holds the per-window zone files and the WebView2 user data folder, so both survive restarts.
  /// </summary>
  readonly string storage=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"VELRERIX-CONNECT-Bridge");
  /// <summary>
  /// Current target page. Trusted compares origins against it, so reassigning it in Pair, Demo or
  /// Tick changes which navigations, messages and downloads are accepted.
  /// </summary>
  Uri page=new("https://app.example/live-copilot?demo=1&compact=1");
  /// <summary>
  /// Supplies the token injected into the page script and the expiry time checked on every tick.
  /// </summary>
  Pairing? pairing;
  string? scriptId;
  /// <summary>
  /// Both stay empty until a valid catalog message arrives; Publish and SignalScope do nothing
  /// while either is empty.
  /// </summary>
  string eventId="",catalogKey="";
  List<CatalogTrack> catalog=new();
  readonly DetectionEngine engine=new();
  SavedCalibration? calibration;
  DeckOcr? ocr;
  /// <summary>
  /// generation is bumped by Stop, InvalidateScope, StartFollowing and closing; async operations
  /// snapshot it and discard their result if it changed. calibrationRevision only guards Calibrate.
  /// </summary>
  int generation,calibrationRevision;
  /// <summary>
  /// busy is set while a capture or OCR operation runs, and Tick, TestZones, Calibrate and CheckOcr
  /// refuse to start while it is set. ready means WebView2 finished initializing.
  /// </summary>
  bool busy,following,ready,shuttingDown;
  DJWindow? chosen;
  string? signalFile;
  /// <summary>
  /// 1-based deck numbers that passed the last zone test; cleared whenever the window, deck count,
  /// calibration or catalog changes.
  /// </summary>
  HashSet<int> testedDecks=new();
  /// <summary>
  /// True only after a tick in which the audio signal held and the engine reported playing; reset
  /// at the start of each tick.
  /// </summary>
  bool audibleConfirmed;

  /// <summary>
  /// Falls back to the first profile key when nothing is selected.
  /// </summary>
  string profile=>(software.SelectedItem as SoftwareChoice)?.Key??"rekordbox";
  /// <summary>
  /// Deck list indices 0..3 map to 1..4 decks.
  /// </summary>
  int deckCount=>decks.SelectedIndex+1;
  /// <summary>
  /// Index 0 of the follow list is the Auto entry, so index n is "Platine n" and gives the 1-based
  /// deck number directly, for example index 2 is deck 2.
  /// </summary>
  int selectedDeck=>follow.SelectedIndex;
  bool autoAudible=>follow.SelectedIndex==0;

  /// <summary>
  /// Builds the toolbar, then attaches the change handlers. The initial selections of software,
  /// decks and follow are made before their handlers exist, so startup does not trigger
  /// InvalidateScope or FollowChanged.
  /// </summary>
  internal BridgeForm()
  {
    Text="VELRERIX CONNECT · Live Copilot · Windows bêta";Width=460;Height=900;MinimumSize=new Size(430,650);TopMost=true;
    BackColor=Color.FromArgb(12,14,22);ForeColor=Color.White;Font=new("Segoe UI",10);
    // Docks the window at the right edge of the primary screen's working area, 14 px from the edge
    // and 30 px from the top.
    StartPosition=FormStartPosition.Manual;Location=new Point(Screen.PrimaryScreen!.WorkingArea.Right-Width-14,30);
    var bar=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,WrapContents=true,Padding=new Padding(10),MaximumSize=new Size(0,280)};
    // Creates a flat button, wires its click and appends it to the bar, so call order is toolbar
    // order.
    Button add(string text,EventHandler action){var x=new Button{Text=text,AutoSize=true,BackColor=Color.FromArgb(35,30,55),ForeColor=Color.White,FlatStyle=FlatStyle.Flat};x.Click+=action;bar.Controls.Add(x);return x;}
    add("Associer l’événement",async(_,_)=>await Pair());
    add("Démo / adresse",async(_,_)=>await Demo());
    add("À droite",(_,_)=>Location=new Point(Screen.FromControl(this).WorkingArea.Right-Width-14,30));
    software.Items.AddRange(new object[]{new SoftwareChoice("rekordbox","Rekordbox"),new SoftwareChoice("serato","Serato DJ Pro / Lite"),new SoftwareChoice("virtualdj","VirtualDJ"),new SoftwareChoice("traktor","Traktor Pro"),new SoftwareChoice("djay","djay"),new SoftwareChoice("mixxx","Mixxx"),new SoftwareChoice("djuced","DJUCED"),new SoftwareChoice("other","Autre logiciel")});
    software.SelectedIndex=0;bar.Controls.Add(software);
    add("Actualiser",(_,_)=>RefreshWindows());
    bar.Controls.Add(windows);
    decks.Items.AddRange(new object[]{"1","2","3","4"});decks.SelectedIndex=1;bar.Controls.Add(decks);
    bar.Controls.Add(follow);FillDecks();
    add("Calibrer",async(_,_)=>await Calibrate());
    add("Tester les zones",async(_,_)=>await TestZones());
    add("Signal audio…",(_,_)=>ConfigureSignal());
    add("Vérifier OCR",async(_,_)=>await CheckOcr());
    bar.Controls.Add(start);bar.Controls.Add(status);
    // Adding web before bar lets the bar take the top edge while the browser fills the rest.
    Controls.Add(web);Controls.Add(bar);
    // A new profile clears the window and signal. If Auto was active, follow falls back to deck 1,
    // which also runs FollowChanged, and then the window list is refiltered.
    software.SelectedIndexChanged+=(_,_)=>{InvalidateScope();chosen=null;signalFile=null;if(autoAudible)follow.SelectedIndex=1;RefreshWindows();};
    // Loads the saved zones for the newly picked window and drops any signal file tied to the old
    // one.
    windows.SelectedIndexChanged+=(_,_)=>{InvalidateScope();chosen=windows.SelectedItem as DJWindow;signalFile=null;if(autoAudible)follow.SelectedIndex=1;LoadCalibration();};
    // Rebuilds the follow list and reloads zones, because the zone file name includes the deck
    // count.
    decks.SelectedIndexChanged+=(_,_)=>{InvalidateScope();FillDecks();LoadCalibration();};
    follow.SelectedIndexChanged+=(_,_)=>FollowChanged();
    start.Click+=(_,_)=>StartFollowing();timer.Tick+=async(_,_)=>await Tick();
    Shown+=async(_,_)=>await Initialize();
    // shuttingDown is set first so SetStatus and Publish become no-ops; bumping generation makes
    // in-flight work drop its result.
    FormClosing+=(_,_)=>{shuttingDown=true;generation++;timer.Stop();following=false;};
    // If a tick, zone test, calibration or OCR check is still running, its finally block disposes
    // the OCR engine once shuttingDown is set. Disposing here only when idle avoids freeing it
    // while Task.Run is still reading.
    FormClosed+=(_,_)=>{timer.Dispose();if(!busy)ocr?.Dispose();};
    RefreshWindows();
  }

  void FillDecks()
  {
    // Item 0 is Auto, followed by one entry per deck (4 decks give 5 items), and deck 1 is always
    // reselected.
    follow.Items.Clear();follow.Items.Add("Auto · signal audio");for(var i=1;i<=deckCount;i++)follow.Items.Add("Platine "+i);follow.SelectedIndex=1;
  }
  void FollowChanged()
  {
    // Choosing Auto without a signal file resets to deck 1. That assignment re-enters
    // FollowChanged, which runs the manual Stop, and then the Auto message here overwrites it as
    // the final status.
    if(autoAudible&&signalFile==null){follow.SelectedIndex=1;Stop("Auto nécessite un adaptateur audio local choisi avec Signal audio…. Aucun adaptateur DJ n’est fourni. Choisissez la platine à suivre manuellement.");return;}
    Stop("Platine modifiée. Testez ses zones puis relancez le suivi.");
  }
  void SetStatus(string text){if(!shuttingDown)status.Text=text;}
  /// <summary>
  /// Also bumps calibrationRevision, so an open calibration dialog's result is discarded.
  /// </summary>
  void InvalidateScope(){generation++;calibrationRevision++;testedDecks.Clear();Stop("Réglage modifié. Vérifiez les zones de platines.");}
  void Stop(string note)
  {
    // Clears engine history and audible confirmation, then publishes an idle status with the note.
    generation++;following=false;engine.Reset();audibleConfirmed=false;start.Text="Démarrer le suivi";SetStatus(note);
    Publish(new DetectionResult("idle",null,null,note));
  }
  void StartFollowing()
  {
    // The start button toggles: a second click while following stops.
    if(following){Stop("Suivi arrêté. Sélection manuelle disponible.");return;}
    if(busy){SetStatus("Attendez la fin du test ou de la reconnaissance.");return;}
    if(chosen==null||!chosen.Valid()){SetStatus("Choisissez une fenêtre DJ ouverte.");return;}
    if(calibration?.Valid(deckCount)!=true){SetStatus("Calibrez les zones de vos platines.");return;}
    // In Auto every deck 1..deckCount must be tested; in manual mode only the followed deck must
    // be. For example, with 2 decks following deck 2 needs 2 in testedDecks.
    if(!(autoAudible?Enumerable.Range(1,deckCount):new[]{selectedDeck}).All(testedDecks.Contains)){SetStatus("Cliquez Tester les zones : titre, artiste et compteur doivent être repérés sur les platines suivies.");return;}
    // The signal must be readable and valid right now; Tick checks it again on every pass.
    if(autoAudible&&ReadSignal()==null){SetStatus("Signal audio absent ou périmé. Choisissez un fichier d’adaptateur frais ou choisissez une platine manuellement.");return;}
    // Bumping generation discards any result from work started before following began.
    following=true;engine.Reset();generation++;start.Text="Arrêter le suivi";
  }

  void RefreshWindows()
  {
    // Kept because clearing the items loses the selection. A match requires the same handle,
    // process id, start time and path, so a reused handle belonging to another process is not
    // taken as the same window.
    var current=chosen;
    windows.Items.Clear();
    var candidates=DJWindow.List().Where(w=>Accepts(profile,w.Path)).OrderBy(w=>w.Title).ToArray();
    windows.Items.AddRange(candidates);
    if(current!=null)
    {
      var same=candidates.FirstOrDefault(w=>w.Handle==current.Handle&&w.Pid==current.Pid&&w.Started==current.Started&&string.Equals(w.Path,current.Path,StringComparison.OrdinalIgnoreCase));
      // Reselecting raises SelectedIndexChanged, so even a surviving window has its scope
      // invalidated and zones reloaded, which clears tested decks.
      if(same?.Valid()==true)windows.SelectedItem=same;
      else{chosen=null;Stop("Fenêtre précédente fermée. Choisissez une fenêtre.");}
    }
  }
  static bool Accepts(string key,string path)
  {
    // First throws if the key is not a known profile; keys come only from the software list.
    var profile=SoftwareProfiles.All.First(p=>p.Id==key);
    return SoftwareProfiles.Accepts(profile.Software,Path.GetFileNameWithoutExtension(path));
  }

  string CalibrationPath()
  {
    var raw=$"{profile}|{chosen?.Path.ToLowerInvariant()}|{deckCount}";
    // The file name is the SHA-256 hex of profile, lowercased executable path and deck count. The
    // same window with 2 or 4 decks therefore gets two separate zone files, and no path text
    // appears in the name.
    var id=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    return Path.Combine(storage,"zones-"+id+".json");
  }
  void LoadCalibration()
  {
    calibration=null;testedDecks.Clear();
    if(chosen==null)return;
    // A missing, unreadable or unparsable file, or zones invalid for the current deck count,
    // silently leaves calibration null.
    try{var saved=JsonSerializer.Deserialize<SavedCalibration>(File.ReadAllText(CalibrationPath()),Json);if(saved?.Valid(deckCount)==true)calibration=saved;}catch{}
    SetStatus(calibration==null?"Fenêtre choisie. Calibrez les zones.":"Zones enregistrées. Testez-les avant de démarrer.");
  }
  async Task Calibrate()
  {
    if(busy)return;Stop("Capture de votre fenêtre DJ pour la calibration…");
    var window=chosen;if(window==null){SetStatus("Choisissez d’abord une fenêtre DJ.");return;}
    // Snapshots the revision, window and deck count; any setting change during capture or while
    // the dialog is open bumps the revision and drops the result.
    var revision=++calibrationRevision;var count=deckCount;busy=true;
    try
    {
      using var img=await WindowCapture.Take(window);
      if(shuttingDown||revision!=calibrationRevision||chosen!=window)return;
      using var dialog=new CalibrationForm(img,count);
      if(dialog.ShowDialog(this)!=DialogResult.OK||revision!=calibrationRevision||chosen!=window)return;
      calibration=dialog.Result;testedDecks.Clear();Directory.CreateDirectory(storage);
      // CalibrationPath is recomputed from current fields, which match the snapshot because the
      // revision check already passed.
      File.WriteAllText(CalibrationPath(),JsonSerializer.Serialize(calibration,Json));
      SetStatus("Zones enregistrées. Chargez vos morceaux puis cliquez Tester les zones.");
    }
    catch(Exception ex){SetStatus("Calibration impossible : "+Readable(ex));}
    finally{busy=false;if(shuttingDown){ocr?.Dispose();ocr=null;}}
  }
  async Task TestZones()
  {
    // A catalog is required because OCR matches what it reads against catalog tracks.
    if(busy||chosen==null||calibration?.Valid(deckCount)!=true||catalog.Count==0)
    {SetStatus("Choisissez la fenêtre, calibrez et importez votre bibliothèque avant le test.");return;}
    Stop("Test des zones sur votre vraie fenêtre DJ…");
    testedDecks.Clear();
    // Works on snapshots so field changes cannot alter this run; comparing version with generation
    // detects them.
    var window=chosen;var zones=calibration;var tracks=catalog.ToArray();var version=generation;
    busy=true;
    try
    {
      var observed=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
      using var image=await WindowCapture.Take(window);
      if(version!=generation||shuttingDown)return;
      // Compares the capture's width/height ratio to the saved one. With a saved 1.778 and a
      // captured 1.6, the ratio is 0.9, which is 10% off and above the 8% limit, so this throws.
      if(Math.Abs(image.Width/(double)image.Height/zones.Aspect-1)>.08)throw new InvalidOperationException("La disposition a changé. Recalibrez les zones.");
      var observations=await Task.Run(()=>
      {
        // The OCR engine is created lazily on the worker and reused by ticks and later tests; busy
        // keeps it to one user at a time.
        ocr??=new DeckOcr();
        return zones.Regions.Select(r=>ocr.Read(image,r,tracks)).ToArray();
      });
      if(version!=generation||shuttingDown||!window.Valid())return;
      // Elapsed time is measured from before the capture, so slow capture and slow OCR both count
      // against the protocol limit.
      if(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()-observed>Protocol.CaptureTtlMilliseconds)
        throw new InvalidOperationException("Reconnaissance trop lente. Réduisez les zones aux titres, artistes et compteurs.");
      // ReadyDecks returns 1-based deck numbers, matching index+1 in the rows below.
      testedDecks=CalibrationAudit.ReadyDecks(observations,zones.Regions);
      var rows=string.Join("\n",observations.Select((observation,index)=>$"Platine {index+1} : "+(testedDecks.Contains(index+1)?"✓ "+observation.Track.Title+" · compteur repéré":"à ajuster : titre/artiste ou compteur absent, ou cadres superposés")));
      MessageBox.Show(this,rows+"\n\nChargez un morceau de votre bibliothèque sur chaque platine à tester. Le suivi devra ensuite confirmer la progression du compteur.","Test avant prestation");
      var note=testedDecks.Count==0?"Recalibrage nécessaire. Vérifiez titre complet, artiste et compteur.":"Zones vérifiées : platine(s) "+string.Join(", ",testedDecks.Order())+". Choisissez la platine puis démarrez.";
      // Publishes unavailable when no deck passed and idle otherwise.
      SetStatus(note);Publish(new DetectionResult(testedDecks.Count==0?"unavailable":"idle",null,null,note));
    }
    catch(Exception ex)
    {var note="Test impossible : "+Readable(ex);if(version==generation&&!shuttingDown){SetStatus(note);Publish(new DetectionResult("unavailable",null,null,note));}}
    finally{busy=false;if(shuttingDown){ocr?.Dispose();ocr=null;}}
  }
  AudibleScope? SignalScope()
  {
    var window=chosen;
    if(window==null||string.IsNullOrEmpty(eventId)||string.IsNullOrEmpty(catalogKey))return null;
    // Ties a signal to profile, event, catalog, window handle, process, path, start time and deck
    // count; the start time uses the invariant culture so its text does not vary with locale.
    return new AudibleScope(profile,eventId,catalogKey,window.Handle.ToString(),window.Pid,window.Path,window.Started.ToString(System.Globalization.CultureInfo.InvariantCulture),deckCount);
  }
  AudibleSignal? ReadSignal()
  {
    var scope=SignalScope();
    // Only a chosen .pemlive file within a complete scope is read.
    if(signalFile==null||scope==null||!string.Equals(Path.GetExtension(signalFile),".pemlive",StringComparison.OrdinalIgnoreCase))return null;
    const int maxBytes=16*1024;
    try
    {
      // Sharing read, write and delete lets the adapter keep rewriting or replacing the file while
      // it is read.
      using var stream=new FileStream(signalFile,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);
      // The buffer is one byte larger than the limit and filled until full or end of file. A 20 KB
      // file stops after 16385 bytes and is rejected below without reading the rest.
      var data=new byte[maxBytes+1];var read=0;int next;
      while(read<data.Length&&(next=stream.Read(data,read,data.Length-read))>0)read+=next;
      if(read>maxBytes)return null;
      // A strict UTF-8 decoder throws on invalid bytes, and the catch turns that into null.
      var signal=JsonSerializer.Deserialize<AudibleSignal>(new UTF8Encoding(false,true).GetString(data,0,read),Json);
      // A signal counts only if ValidatedDeck yields a deck for the current scope and time;
      // callers treat null as no signal.
      return signal?.ValidatedDeck(scope,DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())!=null?signal:null;
    }
    catch{return null;}
  }
  void ConfigureSignal()
  {
    var scope=SignalScope();
    if(scope==null){SetStatus("Choisissez la fenêtre DJ et associez son catalogue avant le signal audio.");return;}
    var result=MessageBox.Show(this,"Un adaptateur local doit actualiser un fichier .pemlive. Aucun adaptateur DJ n’est fourni dans cette bêta. MASTER de synchronisation n’indique pas le son diffusé.\n\nOui : choisir le fichier .pemlive\nNon : exporter son modèle pour l’adaptateur\nAnnuler : garder le choix manuel","Signal de platine audible",MessageBoxButtons.YesNoCancel);
    if(result==DialogResult.Yes)
    {
      using var dialog=new OpenFileDialog{Filter="Signal audio local|*.pemlive",CheckFileExists=true};
      if(dialog.ShowDialog(this)==DialogResult.OK){signalFile=dialog.FileName;Stop("Signal choisi. Activez Auto après le test des zones. Sans signal frais, choisissez la platine manuellement.");}
    }
    else if(result==DialogResult.No)
    {
      using var dialog=new SaveFileDialog{FileName="VELRERIX-CONNECT-Audio-Scope.pemlive-template.json",Filter="Modèle adaptateur JSON|*.json"};
      if(dialog.ShowDialog(this)!=DialogResult.OK)return;
      try
      {
        // Writes an AudibleSignal holding the exact current scope and no deck, indented, with the
        // same naming policy the reader expects.
        File.WriteAllText(dialog.FileName,JsonSerializer.Serialize(new AudibleSignal(1,scope,null,0),new JsonSerializerOptions(Json){WriteIndented=true}));
        SetStatus("Modèle exporté pour l’adaptateur. Aucune image ni clé privée n’est incluse.");
      }
      catch{SetStatus("Export du modèle impossible.");}
    }
  }
  async Task CheckOcr()
  {
    // Stop runs before the busy check, so following ends even when the check is refused.
    Stop("Vérification de la reconnaissance locale…");
    if(busy){SetStatus("Attendez la fin de la lecture puis cliquez à nouveau sur Vérifier OCR.");return;}
    busy=true;
    try
    {
      var ok=await Task.Run(()=>
      {
        // Uses its own OCR and detection engines, disposed afterwards, so the shared ones keep
        // their state.
        using var ocr=new DeckOcr();
        var sample=new CatalogTrack("test-lady","Lady","Modjo");
        var engine=new DetectionEngine();DetectionResult? result=null;
        // Three synthetic frames show counters 00:30.000, 00:31.000 and 00:32.000 at times 0, 1
        // and 2 s, so the engine sees the counter advance; success means the final result names
        // the sample track.
        for(var i=0;i<3;i++)
        {
          using var image=new Bitmap(900,360);
          using(var g=Graphics.FromImage(image))
          {
            g.Clear(Color.FromArgb(20,20,25));
            using var f=new Font("Segoe UI",34,FontStyle.Bold);
            g.DrawString("Lady",f,Brushes.White,35,25);g.DrawString("Modjo",f,Brushes.White,35,115);g.DrawString($"00:{30+i}.000",f,Brushes.White,35,225);
          }
          var observation=ocr.Read(image,[0,0,1,1],[sample]);
          result=engine.Update([observation],1,i,"Test local");
        }
        return result?.TrackId==sample.Id;
      });
      if(!shuttingDown)SetStatus(ok?"OCR local vérifié sur images de test. Calibrez maintenant votre vraie fenêtre DJ.":"OCR initialisé, mais le test n’a pas confirmé titre/artiste/compteur. Testez des zones plus lisibles.");
    }
    catch(Exception ex){if(!shuttingDown)SetStatus("OCR indisponible : "+Readable(ex)+" Vérifiez Visual C++ x64 et le dossier tessdata.");}
    finally{busy=false;if(shuttingDown){ocr?.Dispose();ocr=null;}}
  }

  async Task Initialize()
  {
    try
    {
      Directory.CreateDirectory(storage);
      // The user data folder under storage keeps browser state between runs.
      var env=await CoreWebView2Environment.CreateAsync(null,Path.Combine(storage,"browser"));
      await web.EnsureCoreWebView2Async(env);
      var core=web.CoreWebView2;core.Settings.AreHostObjectsAllowed=false;core.Settings.IsPasswordAutosaveEnabled=false;core.Settings.IsGeneralAutofillEnabled=false;
      // Top-level and frame navigations to other origins, or to URLs with user info, are
      // cancelled; new windows are swallowed and permissions denied.
      core.NavigationStarting+=(_,e)=>{if(!Trusted(e.Uri))e.Cancel=true;};
      core.FrameNavigationStarting+=(_,e)=>{if(!Trusted(e.Uri))e.Cancel=true;};
      core.NewWindowRequested+=(_,e)=>e.Handled=true;
      core.PermissionRequested+=(_,e)=>e.State=CoreWebView2PermissionState.Deny;
      core.DownloadStarting+=Download;core.WebMessageReceived+=Receive;
      core.NavigationCompleted+=(_,e)=>{if(!e.IsSuccess)SetStatus("VELRERIX CONNECT inaccessible. Vérifiez votre connexion Internet ou ouvrez Démo / adresse pour choisir un serveur accessible depuis ce PC.");};
      // ready must be set before LoadPage, which returns early otherwise; the timer starts only
      // after the first page load is queued.
      ready=true;await LoadPage();timer.Start();
    }
    catch(WebView2RuntimeNotFoundException){Missing("Microsoft Edge WebView2 Runtime est nécessaire.", "https://developer.microsoft.com/microsoft-edge/webview2/");}
    catch(Exception ex){SetStatus("Démarrage impossible : "+Readable(ex));}
  }
  /// <summary>
  /// Accepts an absolute URI with no user info on the same origin as the current page, so trust
  /// moves whenever page changes.
  /// </summary>
  bool Trusted(string uri){return Uri.TryCreate(uri,UriKind.Absolute,out var u)&&Protocol.SameOrigin(u,page)&&string.IsNullOrEmpty(u.UserInfo);}
  async Task LoadPage()
  {
    // Event, catalog and tests reset even if WebView2 is not ready yet.
    Stop("Connexion à VELRERIX CONNECT…");catalog.Clear();eventId="";catalogKey="";testedDecks.Clear();
    if(!ready)return;
    // Removes the previous injected script so only one copy, with the current token, runs on new
    // documents.
    var core=web.CoreWebView2;if(scriptId!=null){core.RemoveScriptToExecuteOnDocumentCreated(scriptId);scriptId=null;}
    // Origin and token are serialized as JSON string literals before replacing the placeholders,
    // so quotes are escaped; an empty token becomes "".
    var origin=JsonSerializer.Serialize(page.GetLeftPart(UriPartial.Authority));
    var token=JsonSerializer.Serialize(pairing?.Token??"");
    using var resource=typeof(BridgeForm).Assembly.GetManifestResourceStream("native-bridge.js")??throw new InvalidOperationException("Adaptateur Bridge manquant.");
    using var reader=new StreamReader(resource);
    var script=reader.ReadToEnd().Replace("__VELRERIX_ORIGIN_JSON__",origin,StringComparison.Ordinal).Replace("__VELRERIX_TOKEN_JSON__",token,StringComparison.Ordinal);
    // The script is registered before Navigate so it runs in the new document.
    scriptId=await core.AddScriptToExecuteOnDocumentCreatedAsync(script);core.Navigate(page.AbsoluteUri);
  }
  async Task Pair()
  {
    if(!ready){SetStatus("Attendez le démarrage de WebView2.");return;}
    using var dialog=new OpenFileDialog{Filter="Association VELRERIX CONNECT|*.daldarix",CheckFileExists=true};
    if(dialog.ShowDialog(this)!=DialogResult.OK)return;
    try
    {
      // The size limit is checked before the file is read.
      if(new FileInfo(dialog.FileName).Length>20000)throw new InvalidOperationException("Fichier d’association trop volumineux.");
      // Parsing receives the current UTC time; on failure its error text becomes the status
      // message.
      if(!Pairing.TryParse(await File.ReadAllTextAsync(dialog.FileName),DateTimeOffset.UtcNow,out var parsed,out var error)||parsed==null)throw new InvalidOperationException(error);
      if(MessageBox.Show(this,$"Associer {parsed.EventName} à {parsed.AppUrl.Host} ? L’accès privé expire après 12 heures au maximum.","Associer l’événement",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;
      // The page moves to the pairing's address and LoadPage injects its token.
      pairing=parsed;page=parsed.AppUrl;await LoadPage();
    }
    catch(Exception ex){SetStatus("Association impossible : "+Readable(ex));}
  }
  async Task Demo()
  {
    if(!ready)return;
    using var dialog=new Form{Text="Adresse VELRERIX CONNECT",Width=440,Height=210,StartPosition=FormStartPosition.CenterParent,BackColor=BackColor,ForeColor=ForeColor};
    var input=new TextBox{Left=15,Top=65,Width=390,Text=page.GetLeftPart(UriPartial.Authority)};
    dialog.Controls.Add(new Label{Left=15,Top=15,Width=390,Height=45,Text="Site public par défaut. localhost désigne ce PC ; utilisez-le uniquement pour une prévisualisation locale."});
    dialog.Controls.Add(input);
    var ok=new Button{Text="Ouvrir la démo",Left=240,Top=110,Width=165,DialogResult=DialogResult.OK};
    dialog.Controls.Add(ok);dialog.AcceptButton=ok;
    if(dialog.ShowDialog(this)!=DialogResult.OK)return;
    if(!Uri.TryCreate(input.Text.Trim(),UriKind.Absolute,out var u)||u.Scheme is not("https"or"http")||!string.IsNullOrEmpty(u.UserInfo))
    { SetStatus("Entrez une adresse http ou https valide.");return; }
    // Clearing pairing means no token is injected into the demo page.
    pairing=null;page=new Uri(u.GetLeftPart(UriPartial.Authority)+"/live-copilot?demo=1&compact=1");await LoadPage();
  }

  void Receive(object? sender,CoreWebView2WebMessageReceivedEventArgs args)
  {
    // Both the message source and the current page must be trusted; messages over 200000
    // characters are ignored.
    if(!Trusted(args.Source)||!Trusted(web.Source?.AbsoluteUri??"")||args.WebMessageAsJson.Length>200000)return;
    try
    {
      using var doc=JsonDocument.Parse(args.WebMessageAsJson);var root=doc.RootElement;
      // Missing properties make GetProperty throw, and the empty catch ignores the whole message.
      if(root.GetProperty("type").GetString()!="catalog")return;
      var id=root.GetProperty("eventId").GetString()??"";
      var key=root.GetProperty("catalogKey").GetString()??"";
      var tracks=JsonSerializer.Deserialize<List<CatalogTrack>>(root.GetProperty("tracks"),Json)??new();
      // When paired, the catalog must belong to the paired event.
      if(!Protocol.ValidateCatalog(id,key,tracks)||(pairing!=null&&id!=pairing.EventId))return;
      eventId=id;catalogKey=key;catalog=tracks;testedDecks.Clear();audibleConfirmed=false;Stop("Catalogue reçu. Testez les zones avant de démarrer.");
    }catch{}
  }

  async void Publish(DetectionResult result,long? observed=null)
  {
    if(shuttingDown||!ready||eventId.Length==0||catalogKey.Length==0||!Trusted(web.Source?.AbsoluteUri??""))return;
    var expected=generation;
    // The note is cut to 240 characters, and audibleConfirmed is sent as true only together with a
    // playing status.
    var payload=JsonSerializer.Serialize(new{source=profile,deckCount,eventId,catalogKey,status=result.Status,trackId=result.TrackId,deck=result.Deck,note=result.Note[..Math.Min(240,result.Note.Length)],observedAt=observed??DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),followKind=autoAudible?"audible":"manual",audibleConfirmed=audibleConfirmed&&result.Status=="playing"},Json);
    try
    {
      // The injected script dispatches only in the top window whose origin still equals the
      // current page origin. Script errors are swallowed, since this async void method is
      // fire-and-forget.
      if(expected==generation)await web.CoreWebView2.ExecuteScriptAsync("if(window.top===window&&location.origin==="+JsonSerializer.Serialize(page.GetLeftPart(UriPartial.Authority))+"){window.dispatchEvent(new CustomEvent('daldarix-status',{detail:"+payload+"}));}");
    }catch{}
  }
  async Task Tick()
  {
    // Skipping while busy keeps ticks from overlapping; the timer keeps firing every 1200 ms
    // regardless.
    if(shuttingDown||busy)return;
    // Expiry is checked before the following check, so it falls back to the demo page on the same
    // authority even when idle.
    if(pairing!=null&&DateTimeOffset.UtcNow>=pairing.ExpiresAt)
    {pairing=null;page=new Uri(page.GetLeftPart(UriPartial.Authority)+"/live-copilot?demo=1&compact=1");await LoadPage();SetStatus("Accès expiré. Réassociez l’événement pour retrouver vos données.");return;}
    if(!following)return;
    if(chosen==null||!chosen.Valid()){Stop("Fenêtre DJ fermée ou minimisée. Rouvrez-la puis relancez le suivi.");return;}
    if(catalog.Count==0){Publish(new DetectionResult("reading",null,null,"Associez l’événement et importez votre bibliothèque musicale."));return;}
    if(calibration?.Valid(deckCount)!=true)return;
    audibleConfirmed=false;
    var audio=autoAudible;
    // In Auto the signal is read before capture and again after OCR; both reads must name the same
    // deck and still validate.
    var signal=audio?ReadSignal():null;
    if(audio&&signal==null)
    {
      engine.Reset();
      var retry="Platine audible non confirmée : signal absent, ambigu ou périmé. Choisissez une platine manuellement.";
      SetStatus(retry);Publish(new DetectionResult("ambiguous",null,null,retry));return;
    }
    busy=true;
    var version=generation;var window=chosen;var zones=calibration;var tracks=catalog.ToArray();
    // The followed deck comes from the signal in Auto and from the follow list otherwise.
    var selected=audio?signal!.AudibleDeck!.Value:selectedDeck;
    var name=software.SelectedItem!.ToString()!;
    var observed=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    try
    {
      // The capture is disposed when this block ends, after OCR on the worker has finished with
      // it.
      using(var image=await WindowCapture.Take(window))
      {
        if(version!=generation||shuttingDown)return;
        if(Math.Abs(image.Width/(double)image.Height/zones.Aspect-1)>.08)
        {
          testedDecks.Clear();Stop("La disposition a changé. Recalibrez les platines.");return;
        }
        var observations=await Task.Run(()=>
        {
          ocr??=new DeckOcr();
          return zones.Regions.Select(r=>ocr.Read(image,r,tracks)).ToArray();
        });
        if(version!=generation||shuttingDown||!window.Valid())return;
        if(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()-observed>Protocol.CaptureTtlMilliseconds)
        {engine.Reset();Publish(new DetectionResult("unavailable",null,null,"Reconnaissance trop lente. Agrandissez les métadonnées ou réduisez les zones."));return;}
        if(audio){var later=ReadSignal()?.AudibleDeck;if(later!=signal!.AudibleDeck||signal.ValidatedDeck(SignalScope(),DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())==null)
          {engine.Reset();var changed="Le signal audio a changé ou expiré pendant la lecture. Vérification en cours…";SetStatus(changed);Publish(new DetectionResult("ambiguous",null,null,changed));return;}}
        // The timestamp is passed in seconds, so a capture at 5000 ms becomes 5.0.
        var result=engine.Update(observations,selected,observed/1000d,name);
        audibleConfirmed=audio&&result.Status=="playing";
        if(audibleConfirmed)result=result with{Note=$"{name} · platine {selected} audible · signal local et lecture confirmés."};
        // Publishes the earlier of the capture time and the signal time, so the reported age is
        // never understated.
        SetStatus(result.Note);Publish(result,audio?Math.Min(observed,signal!.ObservedAt):observed);
      }
    }
    catch(Exception ex)
    {
      // Errors are reported only if no setting changed in the meantime.
      if(version==generation&&!shuttingDown){engine.Reset();var note="Suivi indisponible : "+Readable(ex);SetStatus(note);Publish(new DetectionResult("unavailable",null,null,note[..Math.Min(240,note.Length)]));}
    }
    finally
    {
      busy=false;
      // FormClosed skips disposal while busy, so the operation that was running disposes the OCR
      // engine here.
      if(shuttingDown){ocr?.Dispose();ocr=null;}
    }
  }
  void Download(object? sender,CoreWebView2DownloadStartingEventArgs e)
  {
    // Downloads are cancelled unless every check below passes and the user picks a path.
    e.Cancel=true;
    var source=e.DownloadOperation.Uri;
    if(!Trusted(source)&&!(source.StartsWith("blob:",StringComparison.Ordinal)&&Trusted(source[5..]))||!Trusted(web.Source?.AbsoluteUri??""))return;
    var name=Path.GetFileName(e.ResultFilePath);
    if(!name.EndsWith(".csv",StringComparison.OrdinalIgnoreCase))return;
    using var dialog=new SaveFileDialog{FileName=name,Filter="Bibliothèque musicale CSV|*.csv"};
    if(dialog.ShowDialog(this)==DialogResult.OK){e.ResultFilePath=dialog.FileName;e.Handled=true;e.Cancel=false;}
  }
  void Missing(string message,string link)
  {
    SetStatus(message);
    if(MessageBox.Show(this,message+" Ouvrir la page officielle Microsoft ?","Composant nécessaire",MessageBoxButtons.YesNo)==DialogResult.Yes)
      Process.Start(new ProcessStartInfo(link){UseShellExecute=true});
  }
  /// <summary>
  /// Missing native libraries and timeouts get fixed messages; other messages are cut to 180
  /// characters.
  /// </summary>
  static string Readable(Exception e){return e is DllNotFoundException||e is BadImageFormatException?"Composant OCR manquant. Installez Microsoft Visual C++ x64 (lien dans le guide).":e is TimeoutException?"Aucune nouvelle image de la fenêtre DJ. Vérifiez qu’elle reste ouverte.":e.Message.Length<=180?e.Message:e.Message[..180];}
}
