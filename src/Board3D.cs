/*
 * Renders a board game table as a 3D scene on its own layer into a square render texture, shows it
 * through a RawImage and turns JSON room snapshots into board state and animations. Attach wires
 * the viewport, then either rebuilds the whole table when the room id changes (Build) or queues a
 * snapshot whose rollSequence is new. AnimateQueue plays queued snapshots one at a time: a dice
 * tumble, hops along movePath and an optional card reveal. It then brings deed markers, tile tints
 * and piece positions in line with the latest room. PresentMovement and CommitPresentation bracket
 * a deferred phase in which Attach and the end of the queue leave that state alone. Pan, Zoom,
 * ZoomAt and Pick map pointer input through the orthographic camera; BoardSurface forwards uGUI
 * events to them, and BoardNastaliq overlays board labels as UI Toolkit text placed through
 * ProjectText.
 */
using System.Collections; using System.Collections.Generic; using System.Linq; using Newtonsoft.Json; using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Jaltador {
/// <summary>
/// Awake creates the camera, render target, lights and sounds once, while Build recreates the table
/// for each room; both are torn down in OnDestroy.
/// </summary>
public sealed class Board3D : MonoBehaviour {
    /// <summary>
    /// Orthographic half-height that frames the whole table; Zoom treats it as the widest view and
    /// recentres the focus when it is reached.
    /// </summary>
    private const float FullBoardZoom = 6.85f;
    /// <summary>
    /// world parents the lights and the table; boardRoot is the current table and buildings the
    /// deed markers under it.
    /// </summary>
    private Camera view; private RenderTexture target; private Transform world, boardRoot, buildings;
    /// <summary>
    /// Piece transform per player id, filled in Build and looked up by AnimateQueue and
    /// ReconcilePositions.
    /// </summary>
    private readonly Dictionary<string, Transform> pieces = new Dictionary<string, Transform>();
    /// <summary>
    /// Tile index each piece was last placed on, so ReconcilePositions only moves pieces whose
    /// snapshot position differs.
    /// </summary>
    private readonly Dictionary<string, int> positions = new Dictionary<string, int>();
    /// <summary>
    /// Every material and texture made here is recorded so Build and OnDestroy can destroy them.
    /// </summary>
    private readonly List<Material> materials = new List<Material>();
    private readonly List<Texture2D> textures = new List<Texture2D>();
    /// <summary>
    /// Snapshots waiting to be animated, each a deep copy so later edits to the caller's JObject
    /// cannot change a queued move.
    /// </summary>
    private readonly Queue<JObject> moves = new Queue<JObject>();
    /// <summary>
    /// Keyed by colour and surface values so repeated Mat calls share one instance; Build clears it
    /// along with the materials it destroys.
    /// </summary>
    private readonly Dictionary<string, Material> materialCache = new Dictionary<string, Material>();
    /// <summary>
    /// Renderer of each clickable tile top, keyed 0..39, retinted by UpdateOwnership.
    /// </summary>
    private readonly Dictionary<int, Renderer> cells = new Dictionary<int, Renderer>();
    /// <summary>
    /// Last owner id seen per tile, used to pulse a tile only when its owner changes.
    /// </summary>
    private readonly Dictionary<int, string> owners = new Dictionary<int, string>();
    /// <summary>
    /// Player colours, chosen by player index modulo 4 for pieces, deed bars and tile tints.
    /// </summary>
    private static readonly string[] Palette = { "#FFB800", "#00D8FF", "#A65CFF", "#FF4560" };
    /// <summary>
    /// Indexed by cityLevel in BoardCity for solo rooms.
    /// </summary>
    private static readonly string[] CityNames = { "تهران", "اصفهان", "شیراز", "مشهد", "تبریز", "رشت", "یزد", "کرمان", "همدان", "کرمانشاه", "اردبیل", "ارومیه", "سنندج", "اهواز", "بندرعباس", "بوشهر", "ساری", "گرگان", "قزوین", "زنجان", "قم", "کرج", "اراک", "خرم\u200Cآباد", "ایلام", "شهرکرد", "یاسوج", "سمنان", "بجنورد", "بیرجند", "زاهدان", "کیش", "قشم" };
    public bool InputEnabled = true;
    /// <summary>
    /// sequence is the last rollSequence accepted; latest is a deep copy of the most recent room
    /// stored by Attach, and it is the state ReconcilePositions and the end of AnimateQueue apply.
    /// </summary>
    private AudioSource sound; private AudioClip rollSound, stepSound; private int sequence; private bool animating; private Transform[] dice = new Transform[2]; private float yaw; private Font font; private JArray boardTiles; private RawImage surface; private System.Action<int> select; private JObject latest;
    /// <summary>
    /// deferPresentation is set by PresentMovement and cleared only by CommitPresentation; while
    /// set, Attach and the end of AnimateQueue leave buildings and positions as they are.
    /// </summary>
    private string roomId = ""; private bool visible, deferPresentation, previewRolling;
    /// <summary>
    /// suppressClicks holds an unscaled time before which Pick ignores taps; drags and pinches push
    /// it forward.
    /// </summary>
    private float zoom = FullBoardZoom; private bool pinch; private float suppressClicks; private Vector3 focus;
    private Mesh craftedCube; public bool IsAnimating { get { return animating; } }
    /// <summary>
    /// Persisted in PlayerPrefs as 0 or 1 and saved at once, so it holds across sessions; Play
    /// reads it on every sound.
    /// </summary>
    public bool Muted { get { return PlayerPrefs.GetInt("soundMuted", 0) == 1; } set { PlayerPrefs.SetInt("soundMuted", value ? 1 : 0); PlayerPrefs.Save(); } }
    /// <summary>
    /// Only clears the flag; the board catches up at the next Attach call, or at the end of a queue
    /// that is still running.
    /// </summary>
    public void CommitPresentation() { deferPresentation = false; }
    public void PresentMovement(JObject snapshot, JArray tiles) {
        // A snapshot is accepted only for the room already built and only when its rollSequence
        // differs from the last one accepted, so repeated deliveries of the same roll animate
        // once.
        if (roomId != snapshot.Value<string>("id")) return;
        int nextSequence = snapshot.Value<int?>("rollSequence") ?? 0;
        if (nextSequence == sequence) return;
        // Storing the new sequence here means a later Attach with the same room sees no change and
        // does not queue the roll a second time.
        boardTiles = tiles; deferPresentation = true; previewRolling = false; sequence = nextSequence;
        // Only one AnimateQueue runs at a time; a running one picks the new snapshot up from the
        // queue.
        moves.Enqueue((JObject)snapshot.DeepClone()); if (!animating) StartCoroutine(AnimateQueue());
    }
    /// <summary>
    /// Starts the free spin that Update applies each frame until a snapshot is animated or
    /// CancelRollPreview is called.
    /// </summary>
    public void BeginRoll() { if (animating) return; previewRolling = true; Play(rollSound, 0.55f); }
    /// <summary>
    /// Returns both dice to their rest spots, the same ones Build and AnimateQueue use, showing
    /// diceA and diceB of the latest room.
    /// </summary>
    public void CancelRollPreview() { previewRolling = false; if (latest != null) for (int d=0; d<2; d++) if (dice[d]) { dice[d].localPosition=new Vector3(d==0?-.65f:.65f,.52f,-1.8f); dice[d].localRotation=FaceUp(latest.Value<int>(d==0?"diceA":"diceB")); }}
    /// <summary>
    /// The cache key joins the three values as text, so "#542C21", 0.05 and 0.5 give
    /// "#542C210.050.5". A BoardMaterial resource is copied when present; otherwise the Standard
    /// shader is used.
    /// </summary>
    private Material Mat(string color, float metal=0f, float smooth=.45f) { string key=color+metal+smooth; if (materialCache.TryGetValue(key, out Material cached)) return cached; var prefabMaterial = Resources.Load<Material>("BoardMaterial");
        Material m = prefabMaterial ? new Material(prefabMaterial) : new Material(Shader.Find("Standard")); m.enableInstancing = true; m.color=App.Hex(color); m.SetFloat("_Metallic", metal); m.SetFloat("_Glossiness", smooth); materials.Add(m); materialCache[key] = m; return m; }
    void Awake() {
        world=new GameObject("Tabletop World").transform;
        // The camera draws only layer 8, where Shape and Text put every board object, so only
        // board objects reach the render texture.
        var cam=new GameObject("Tabletop Camera"); view=cam.AddComponent<Camera>(); view.clearFlags=CameraClearFlags.SolidColor; view.backgroundColor=App.Hex("#092B33"); view.cullingMask = 1 << 8; view.orthographic=true; view.nearClipPlane = .1f; view.farClipPlane=80; view.allowHDR=false;
        // Square 1200x1200 target with a depth buffer; aspect 1 keeps the orthographic width equal
        // to its height, which Pan relies on.
        target=new RenderTexture(1200,1200,24){antiAliasing=2}; target.Create(); view.targetTexture=target; view.aspect=1f;
        // An AudioListener is added only when none exists, so the board's sounds are heard; both
        // clips are synthesised by Clip.
        if (FindFirstObjectByType<AudioListener>()==null) cam.AddComponent<AudioListener>(); sound=gameObject.AddComponent<AudioSource>(); sound.spatialBlend=0; rollSound=Clip(true); stepSound=Clip(false);
        // Both lights are limited to layer 8 and parented to world, so they light only the board
        // and are destroyed with that root in OnDestroy.
        var key=new GameObject("Warm key").AddComponent<Light>(); key.type=LightType.Directional; key.intensity=.95f; key.color=new Color(1,.91f,.77f); key.transform.rotation=Quaternion.Euler(48,-35,0); key.shadows=LightShadows.Soft; key.cullingMask = 1 << 8; key.transform.SetParent(world);
        var fill=new GameObject("Cool fill").AddComponent<Light>(); fill.type=LightType.Directional; fill.intensity=.30f; fill.color=new Color(.55f,.80f,1); fill.transform.rotation=Quaternion.Euler(35,135,0); fill.cullingMask = 1 << 8; fill.transform.SetParent(world);
        // These are global render and quality settings and apply to the whole application, not
        // just the board.
        RenderSettings.ambientLight=new Color(.25f,.29f,.32f); QualitySettings.shadows = ShadowQuality.All; QualitySettings.shadowDistance=40f;
        PositionCamera(); }
    /// <summary>
    /// Makes a 128x128 greyscale texture: wood is sine stripes along y bent by Perlin noise, with
    /// values of about 0.61 to 0.89; felt is per-pixel noise from 0.86 to 1.0 from a fixed seed, so
    /// every build looks the same.
    /// </summary>
    private Texture2D Grain(bool wood) { var t=new Texture2D(128,128,TextureFormat.RGB24,false){wrapMode=TextureWrapMode.Repeat}; var cols=new Color[16384]; var rng=new System.Random(wood?41:83); for (int y=0;y<128;y++) for (int x=0;x<128;x++) { float v=wood?.75f+.14f*Mathf.Sin(y*.45f+Mathf.PerlinNoise(x*.018f,y*.013f)*12f):.86f+(float)rng.NextDouble()*.14f; cols[y*128+x]=new Color(v,v,v);} t.SetPixels(cols); t.Apply(); textures.Add(t); return t; }
    /// <summary>
    /// Synthesises a mono 22050 Hz clip of noise (0.35) plus a sine tone (0.4), shaped by an
    /// exponential decay and a linear fade to zero. The 0.85 s roll (18742 samples) restarts its
    /// decay every 0.105 s, giving about eight 920 Hz clicks; the 0.09 s step is one 680 Hz click.
    /// </summary>
    private AudioClip Clip(bool rolling) { const int rate=22050; float length=rolling?.85f:.09f; var data=new float[(int)(rate*length)]; var rng=new System.Random(rolling?12:32); for (int i=0;i<data.Length;i++){ float t=(float)i/rate; float env=Mathf.Exp(-(rolling?t%.105f:t)*(rolling?65:55))*(1-t/length); data[i]=(float)((rng.NextDouble()*2-1)*.35+System.Math.Sin(2*System.Math.PI*(rolling?920:680)*t)*.4)*env;} var c=AudioClip.Create(rolling?"Dice on felt":"Piece step",data.Length,1,rate,false); c.SetData(data,0); return c; }
    /// <summary>
    /// The requested volume is scaled by the soundVolume preference, which is 1 when unset.
    /// </summary>
    private void Play(AudioClip clip, float volume) { if (!Muted) sound.PlayOneShot(clip, volume*PlayerPrefs.GetFloat("soundVolume",1f)); }
    /// <summary>
    /// While hidden, the camera stops rendering and ProjectText reports nothing, which hides every
    /// Nastaliq label.
    /// </summary>
    public void Show(bool show) { visible=show; if (view) view.enabled=show; }
    /// <summary>
    /// Wires host to show the render texture and forward input to this board, then shows it before
    /// any room state is applied.
    /// </summary>
    public void Attach(RectTransform host, Font face, JObject room, JArray tiles, System.Action<int> onSelect){ boardTiles=tiles; font=face; select=onSelect; surface=host.gameObject.AddComponent<RawImage>(); surface.texture=target; surface.color=Color.white; host.gameObject.AddComponent<BoardSurface>().Board=this; view.aspect=1; Show(true);
        // While a movement is deferred, the room passed in is not stored, so latest keeps the last
        // committed state. A different room id rebuilds the table from scratch.
        if (deferPresentation) return; latest=(JObject)room.DeepClone(); if (roomId!=room.Value<string>("id")) Build(room, tiles);
        int incoming=room.Value<int?>("rollSequence") ?? 0;
        // A new rollSequence queues this room as a move. With three or more moves already waiting,
        // the backlog is dropped, so the board catches up with one animation instead of replaying
        // every roll.
        if (incoming != sequence) { previewRolling=false; sequence=incoming; if (moves.Count>=3) moves.Clear(); moves.Enqueue((JObject)room.DeepClone()); if (!animating) StartCoroutine(AnimateQueue()); }
        // During an animation, buildings and positions are left to the end of AnimateQueue, which
        // applies latest.
        if (!animating) { UpdateBuildings(room); ReconcilePositions(); } }
    /// <summary>
    /// Tears down any previous table and rebuilds it for room; tiles must hold at least 40 entries
    /// with kind, name, color and price.
    /// </summary>
    private void Build(JObject room, JArray tiles){
        // Coroutines stop first so no animation keeps using pieces that are about to be destroyed.
        StopAllCoroutines(); cells.Clear(); owners.Clear(); animating=false; moves.Clear(); pieces.Clear(); positions.Clear(); if (boardRoot) Destroy(boardRoot.gameObject);
        // The cache is cleared with the materials it points to, so Mat makes fresh ones for the
        // new table.
        foreach (var m in materials) Destroy(m); materials.Clear(); materialCache.Clear(); foreach (var t in textures) Destroy(t); textures.Clear(); boardRoot=new GameObject("Crafted game table").transform; boardRoot.SetParent(world); roomId=room.Value<string>("id");
        // Taking the room's rollSequence as already seen means a new room's first state appears at
        // once, with no dice animation.
        sequence=room.Value<int?>("rollSequence") ?? 0; zoom=FullBoardZoom; yaw=0; focus=Vector3.zero; previewRolling=false; PositionCamera();
        // Warm oak playing surface, grained underside and stepped metallic frame.
        var wood=Mat("#542C21",.05f,.50f); wood.mainTexture=Grain(true); var brass=Mat("#D5AC62",.55f,.72f); var frame=Mat("#16363D",.1f,.32f);
        // Slabs stack from the bottom: wood base, brass band, wood, frame, then felt, each a
        // little smaller than the one below, giving a stepped edge.
        Shape(PrimitiveType.Cube, boardRoot, new Vector3(0,-.6f,0), new Vector3(12.35f,.5f,12.35f), wood);
        Shape(PrimitiveType.Cube, boardRoot, new Vector3(0,-.32f,0), new Vector3(12.2f,.14f,12.2f), brass);
        Shape(PrimitiveType.Cube, boardRoot, new Vector3(0,-.2f,0), new Vector3(12.05f,.2f,12.05f), wood);
        Shape(PrimitiveType.Cube, boardRoot, new Vector3(0,-.065f,0), new Vector3(11.85f,.09f,11.85f), frame);
        // The felt grain repeats five times across the surface.
        var felt=Mat("#103A42",0f,.15f); felt.mainTexture=Grain(false); felt.mainTextureScale=new Vector2(5,5); Shape(PrimitiveType.Cube, boardRoot, new Vector3(0,.012f,0), new Vector3(9.75f,.04f,9.75f), felt);
        CraftInlay(brass);
        // Tiles 0..39 run round the perimeter given by TilePosition; each gets a darker base, a
        // clickable top, a colour band, a name and, when priced, a price.
        var tileMat=Mat("#FFF2D5",0f,.28f); var ink=App.Hex("#18323A"); for (int i=0;i<40;i++) {
            var pos=TilePosition(i); Shape(PrimitiveType.Cube, boardRoot, pos+Vector3.down*.1f,new Vector3(.99f,.24f,.99f),Mat("#9C8C69",0,.45f));
            // Only this top gets a collider, and its name tile-N is what Pick parses to report the
            // tile index.
            var t=Shape(PrimitiveType.Cube, boardRoot, pos, new Vector3(.975f,.12f,.975f), tileMat, true); t.name="tile-"+i; cells[i]=t.GetComponent<Renderer>();
            var color=Mat(tiles[i].Value<string>("color"),0,.45f); Shape(PrimitiveType.Cube,boardRoot,pos+new Vector3(0,.075f,.37f),new Vector3(.94f,.035f,.2f),color);
            // Any kind other than property also gets an icon, so its name sits lower and is given
            // less height.
            bool special=tiles[i].Value<string>("kind")!="property";
            Text(tiles[i].Value<string>("name"),pos+new Vector3(0,.078f,special?-.17f:-.015f),.2f,ink,boardRoot,.87f,special?.23f:.42f);
            if (special) Icon(boardRoot, TileIcon(tiles[i]), pos+new Vector3(0,.076f,.12f), .38f);
            // A zero or missing price shows no price label.
            int price=tiles[i].Value<int>("price"); if (price>0) Text(Persian.Digits(price), pos+new Vector3(0,.077f,-.33f), .13f, App.Hex("#746145"),boardRoot,.8f,.23f);
        }
        CityTitle(room); Landmark(room,brass); // center Persian heritage card and live landmark
        // Illustrated decks and a tactile pair of coloured dice.
        var cardMat=Mat("#F0DDB3",0,.45f); var cardFrame=Mat("#B07E40",.25f,.45f); for(int i=0;i<2;i++) { for(int c=0;c<4;c++) Shape(PrimitiveType.Cube,boardRoot,new Vector3(i==0?-2.35f:2.35f,.12f+c*.035f,.3f),new Vector3(1.5f,.028f,1f),cardMat); Shape(PrimitiveType.Cube,boardRoot,new Vector3(i==0?-2.35f:2.35f,.275f,.3f),new Vector3(1.46f,.02f,.96f),cardFrame); PersianBack(boardRoot,new Vector3(i==0?-2.35f:2.35f,.29f,.3f),1.44f,.94f); Text(i==0?"شانس":"رویداد", new Vector3(i==0?-2.35f:2.35f,.04f,-.55f), .24f, App.Hex("#FFE5A3"), boardRoot, 1.5f, .4f); }
        // Dice rest at fixed spots in front of the centre; a missing or zero value still shows
        // face 1.
        for(int d=0; d<2; d++) { dice[d]=MakeDie(boardRoot); dice[d].position=new Vector3(d==0?-.65f:.65f,.52f,-1.8f); dice[d].rotation=FaceUp(Mathf.Max(1,room.Value<int>(d==0?"diceA":"diceB"))); }
        JArray players=(JArray)room["players"];
        // Piece colour comes from the player's index in the room, the same index that picks its
        // slot on a tile; a missing piece kind becomes car.
        for(int i=0; i<players.Count; i++) { string id=players[i].Value<string>("id"); int p=players[i].Value<int>("position");
            var mat=Mat(Palette[i%4],.72f,.85f); var t=MakePiece(players[i].Value<string>("piece") ?? "car", mat, boardRoot); t.position=TokenPosition(p,i); pieces[id]=t; positions[id]=p; }
    }
    /// <summary>
    /// Every object goes on layer 8 so the board camera sees it and Pick's raycast can reach it.
    /// Cubes swap in the shared bevelled mesh. Colliders are removed unless requested, so only tile
    /// tops can be picked.
    /// </summary>
    private Transform Shape(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Material material, bool collision=false){ var t=GameObject.CreatePrimitive(type); t.layer = 8; t.transform.SetParent(parent,false); t.transform.localPosition=pos; t.transform.localScale=scale; if (type==PrimitiveType.Cube) t.GetComponent<MeshFilter>().sharedMesh=CraftedCube(); t.GetComponent<Renderer>().sharedMaterial=material; if(!collision) Destroy(t.GetComponent<Collider>()); return t.transform; }
    /// <summary>
    /// Lays the text flat facing up. Labels under boardRoot get a BoardNastaliq overlay; any other
    /// label, such as the drawn card's text, is scaled to fit by FitText.
    /// </summary>
    private void Text(string value,Vector3 pos,float size,Color color,Transform parent,float maxWidth=.82f,float maxHeight=.29f){ var go=new GameObject("Engraving"); go.layer = 8; go.transform.SetParent(parent,false); go.transform.localPosition=pos; go.transform.localRotation=Quaternion.Euler(90,0,0); var t=go.AddComponent<TextMesh>(); t.font=font; t.fontSize=64; t.fontStyle=FontStyle.Bold; t.characterSize=size; t.anchor=TextAnchor.MiddleCenter; t.alignment=TextAlignment.Center; t.text=Persian.Shape(value); t.color=color; go.GetComponent<MeshRenderer>().sharedMaterial=font.material;
        if (parent==boardRoot) go.AddComponent<BoardNastaliq>().Initialize(this,value,maxWidth,maxHeight,color);
        else StartCoroutine(FitText(go.transform,maxWidth,maxHeight)); }
    /// <summary>
    /// Waits one frame so the TextMesh has built its mesh, then scales it evenly to fit the box:
    /// bounds of 2 by 0.5 in a 4.1 by 0.6 box give min(2.05, 1.2) = 1.2.
    /// </summary>
    private IEnumerator FitText(Transform label, float width, float height) {
        // The label may have been destroyed during that frame.
        yield return null; if (!label) yield break;
        // Sizes are floored at 0.001 so empty text does not divide by zero.
        var bounds=label.GetComponent<MeshRenderer>().localBounds; float fit=Mathf.Min(width/Mathf.Max(.001f,bounds.size.x),height/Mathf.Max(.001f,bounds.size.y));
        label.localScale=Vector3.one*fit;
    }
    /// <summary>
    /// Maps tile indexes onto the edges of a 10x10 square centred at the origin: tile 0 at (5,-5),
    /// 10 at (-5,-5), 20 at (-5,5), 30 at (5,5) and 35 at (5,0).
    /// </summary>
    public static Vector3 TilePosition(int i){ if(i<=10) return new Vector3(5-i,.06f,-5); if(i<=20) return new Vector3(-5,.06f,i-15); if(i<=30) return new Vector3(i-25,.06f,5); return new Vector3(5,.06f,35-i); }
    /// <summary>
    /// Offsets a piece within its tile by player index: 0 front left, 1 front right, 2 back left, 3
    /// back right; from index 4 on, x still alternates but z stays on the back row.
    /// </summary>
    private Vector3 TokenPosition(int tile,int index){ var basePoint=TilePosition(tile); return basePoint + new Vector3(index%2==0?-.2f:.2f,.1f,index<2?-.16f:.12f); }
    private Transform MakePiece(string kind, Material metal, Transform parent) => CraftedPiece(kind,metal,parent);
    private Transform MakeDie(Transform parent) { var d=new GameObject("Ivory die").transform; d.SetParent(parent,false); var mat=Mat("#FFF6E1",.03f,.7f); var dot=Mat("#142B30",0,.45f); Shape(PrimitiveType.Cube,d,Vector3.zero,Vector3.one*.69f,mat);
        // Face v is faces[v-1], so 1 is up, 2 forward, 3 right, 4 left, 5 back and 6 down, and
        // opposite faces sum to 7; FaceUp uses the same order.
        Vector3[] faces={Vector3.up,Vector3.forward,Vector3.right,Vector3.left,Vector3.back,Vector3.down};
        // Pips sit on a 3x3 grid per face, with cell%3 the column and cell/3 the row, 0.17 apart
        // along two axes a and b lying in the face; n*.35 puts them just past the cube's 0.345
        // half-size.
        for(int v=1;v<=6;v++){ var n=faces[v-1]; var a=Vector3.Cross(n,Mathf.Abs(n.y)>.5f?Vector3.forward:Vector3.up).normalized; var b=Vector3.Cross(a,n); int[] cells=v==1?new[]{4}:v==2?new[]{0,8}:v==3?new[]{0,4,8}:v==4?new[]{0,2,6,8}:v==5?new[]{0,2,4,6,8}:new[]{0,2,3,5,6,8}; foreach(int cell in cells) Shape(PrimitiveType.Sphere,d,n*.35f+a*((cell%3-1)*.17f)+b*((cell/3-1)*.17f),Vector3.one*.095f,dot); }
        return d; }
    /// <summary>
    /// Turns the die so the face for value points up; values outside 1..6 are clamped, so 0 shows
    /// 1.
    /// </summary>
    private Quaternion FaceUp(int value) { Vector3[] faces={Vector3.up,Vector3.forward,Vector3.right,Vector3.left,Vector3.back,Vector3.down}; return Quaternion.FromToRotation(faces[Mathf.Clamp(value-1,0,5)],Vector3.up); }
    /// <summary>
    /// Rebuilds every deed marker from scratch under a fresh child of boardRoot, after retinting
    /// the tiles.
    /// </summary>
    private void UpdateBuildings(JObject room){
        if (buildings) Destroy(buildings.gameObject); buildings=new GameObject("Owned properties").transform; buildings.SetParent(boardRoot,false);
        JArray players=(JArray)room["players"];
        UpdateOwnership(room);
        // Deed keys are tile indexes as text; an owner id not found among players falls back to
        // index 0.
        foreach(var kv in (JObject)room["deeds"]) { int tile=int.Parse(kv.Key); int owner=Enumerable.Range(0,players.Count).FirstOrDefault(i=>players[i].Value<string>("id")==kv.Value.Value<string>("owner"));
            // A thin owner-coloured bar along the front edge of the tile.
            var m=Mat(Palette[owner%4],.25f,.45f); Shape(PrimitiveType.Cube,buildings,TilePosition(tile)+new Vector3(0,.09f,-.43f),new Vector3(.86f,.045f,.07f),m);
            // Mortgaged deeds get two red bars crossed at plus and minus 45 degrees.
            if (kv.Value.Value<bool>("mortgaged")) foreach (float angle in new[] { 45f, -45f }) { var mark=Shape(PrimitiveType.Cube,buildings,TilePosition(tile)+new Vector3(0,.13f,0),new Vector3(.77f,.025f,.075f),Mat("#EF263D")); mark.localRotation=Quaternion.Euler(0, angle, 0); }
            int lvl=kv.Value.Value<int>("level");
            // Level 5 draws one larger block with a roof slab; otherwise Min(level, 4) small
            // houses are drawn, each with a cube turned 45 degrees as its roof.
            if (lvl==5) { var p=TilePosition(tile)+new Vector3(0,.28f,.22f); Shape(PrimitiveType.Cube,buildings,p,new Vector3(.78f,.4f,.28f),m); Shape(PrimitiveType.Cube,buildings,p+Vector3.up*.24f,new Vector3(.86f,.09f,.35f),m); }
            else for(int h=0;h<Mathf.Min(lvl,4);h++){ var p=TilePosition(tile)+new Vector3(-.3f+h*.2f,.17f,.22f); Shape(PrimitiveType.Cube,buildings,p,new Vector3(.15f,.18f,.17f),m); Shape(PrimitiveType.Cube,buildings,p+Vector3.up*.12f,new Vector3(.13f,.13f,.19f),m).localRotation=Quaternion.Euler(0,0,45);} }
    }
    /// <summary>
    /// Plays queued snapshots in order on unscaled time. Each starts with about one second of
    /// tumbling, the dice bouncing by |sin 12t| times 0.65, a height that shrinks to nothing as t
    /// reaches 1; the dice then land showing diceA and diceB.
    /// </summary>
    private IEnumerator AnimateQueue(){ animating=true; while(moves.Count>0){ var snapshot=moves.Dequeue(); Play(rollSound,.55f); for(float t=0;t<1;t+=Time.unscaledDeltaTime){ for(int i=0;i<2;i++){ dice[i].localPosition=new Vector3(i==0?-.65f:.65f,.52f+Mathf.Abs(Mathf.Sin(t*12))*.65f*(1-t),-1.8f); dice[i].localRotation=Quaternion.Euler(t*950+i*33,t*620,t*740); } yield return null;} for(int i=0;i<2;i++) { dice[i].localPosition=new Vector3(i==0?-.65f:.65f,.52f,-1.8f); dice[i].localRotation=FaceUp(snapshot.Value<int>(i==0?"diceA":"diceB")); }
            // The moving player's index picks the token slot; an unknown id falls back to index 0.
            string id=snapshot.Value<string>("movingPlayerId"); JArray players=(JArray)snapshot["players"]; int player=Enumerable.Range(0,players.Count).FirstOrDefault(i=>players[i].Value<string>("id")==id); Transform piece;
            if (id!=null&&pieces.TryGetValue(id,out piece)) {
                // Each step of movePath is a 0.16 s hop to that tile along a sine arc peaking 0.28
                // above the line, ending with a step sound.
                if (snapshot["movePath"] is JArray path) foreach(var step in path){ var start=piece.position; var end=TokenPosition((int)step,player); for(float t=0;t<1;t+=Time.unscaledDeltaTime/.16f){ piece.position=Vector3.Lerp(start,end,t)+Vector3.up*(Mathf.Sin(t*Mathf.PI)*.28f); yield return null;} piece.position=end; Play(stepSound,.18f);}
                // The piece then snaps to the snapshot's own position, which also covers a missing
                // path, and positions is updated so ReconcilePositions will not move it again.
                int finalPosition=players[player].Value<int>("position"); piece.position=TokenPosition(finalPosition,player); positions[id]=finalPosition; }
            // A pending card is revealed before the next snapshot plays; the queue waits for it.
            if (snapshot["pendingCard"] is JObject card) yield return RevealCard(card.Value<string>("text")); }
        animating=false;
        // While deferred, the final state waits for an Attach after CommitPresentation.
        if (!deferPresentation) {
            if (latest != null) UpdateBuildings(latest);
            ReconcilePositions();
        }
    }
    /// <summary>
    /// Snaps pieces to the latest room without animation.
    /// </summary>
    private void ReconcilePositions() {
        if (latest == null) return;
        JArray arr = (JArray)latest["players"];
        for (int i = 0; i < arr.Count; i++) {
            string id = arr[i].Value<string>("id"); int position = arr[i].Value<int>("position");
            if (!pieces.TryGetValue(id, out Transform token)) continue;
            // Players marked out have their piece hidden, not removed.
            token.gameObject.SetActive(!arr[i].Value<bool>("out"));
            // pieces and positions are filled together in Build, so a piece found above always has
            // an entry here.
            if (positions[id] != position) { token.position = TokenPosition(position, i); positions[id] = position; }
        }
    }
    /// <summary>
    /// Flies a card from the left deck to the centre, holds it for two seconds of real time, then
    /// destroys it; AnimateQueue waits for the whole sequence.
    /// </summary>
    private IEnumerator RevealCard(string message){
        GameAudio.Play("card"); var card=new GameObject("Drawn event card").transform; card.SetParent(boardRoot,false);
        // Text under the card rather than boardRoot is fitted by FitText instead of getting a
        // Nastaliq overlay.
        Shape(PrimitiveType.Cube,card,Vector3.zero,new Vector3(6,.08f,2.7f),Mat("#FFF2D5",0,.45f)); PersianBack(card,new Vector3(0,-.045f,0),5.95f,2.65f,true); Icon(card,5,new Vector3(-2,.06f,0),1.1f); Text(message,new Vector3(.6f,.055f,-.2f),.24f,App.Hex("#18323A"),card,4.1f,.6f);
        // Over 0.6 s the card moves from the left deck at (-2.35, 0.4, 0.3) to one unit above the
        // centre, grows from a quarter to full size and turns from upside down to flat.
        for(float t=0;t<1;t+=Time.unscaledDeltaTime/.6f){ card.localPosition=Vector3.Lerp(new Vector3(-2.35f,.4f,.3f),new Vector3(0,1,0),t); card.localScale=Vector3.one*Mathf.Lerp(.25f,1,t); card.localRotation=Quaternion.Euler(0,0,Mathf.Lerp(180,0,t)); yield return null; }
        card.localPosition=new Vector3(0,1,0); card.localScale=Vector3.one; card.localRotation=Quaternion.identity; yield return new WaitForSecondsRealtime(2f); Destroy(card.gameObject);
    }
    /// <summary>
    /// Clamps the half-height between 3 and 6.85, where smaller is closer; at the full view the
    /// focus returns to the centre.
    /// </summary>
    public void Zoom(float delta){ zoom=Mathf.Clamp(zoom+delta,3.0f,FullBoardZoom); if (zoom >= FullBoardZoom - .01f) focus = Vector3.zero; ClampFocus(); PositionCamera(); }
    public void Pan(Vector2 delta) {
        if (!InputEnabled || !surface || pinch) return;
        var size = surface.rectTransform.rect;
        // With aspect 1 the view spans 2*zoom world units across the surface's width: zoom 6.85
        // over a surface 1000 units wide gives about 0.0137 world units per unit of drag.
        float worldPerCanvasUnit = 2f * zoom / Mathf.Max(1f, size.width * surface.transform.lossyScale.x);
        Vector3 right = view.transform.right;
        // The camera's up is flattened onto the ground so a vertical drag moves the focus along z
        // without changing its height.
        Vector3 up = Vector3.ProjectOnPlane(view.transform.up, Vector3.up).normalized;
        // Subtracting makes the table follow the finger.
        focus -= (right * delta.x + up * delta.y) * worldPerCanvasUnit;
        ClampFocus();
        // Taps within 0.2 s of a drag are ignored, so lifting the finger does not also pick a
        // tile.
        suppressClicks = Time.unscaledTime + .2f;
        PositionCamera();
    }
    private void ClampFocus() {
        // The closer the zoom, the farther the focus may stray: at zoom 3 the limit is (6.85 - 3)
        // * 0.6 = 2.31 units on x and z, and at the full view it is 0.
        float limit = Mathf.Max(0, FullBoardZoom - zoom) * .6f; focus.x = Mathf.Clamp(focus.x, -limit, limit); focus.z = Mathf.Clamp(focus.z, -limit, limit);
    }
    public void Rotate(float delta){ }
    /// <summary>
    /// Converts a screen point to the surface's local rect, then to a 0..1 viewport position, and
    /// casts that onto the y = 0 plane; a ray parallel to the plane gives the origin.
    /// </summary>
    private Vector3 GroundPoint(Vector2 screen) {
        RectTransformUtility.ScreenPointToLocalPointInRectangle(surface.rectTransform, screen, null, out Vector2 local);
        var rect=surface.rectTransform.rect; var ray=view.ViewportPointToRay(new Vector3((local.x-rect.x)/rect.width,(local.y-rect.y)/rect.height,0));
        return new Plane(Vector3.up, Vector3.zero).Raycast(ray, out float distance) ? ray.GetPoint(distance) : Vector3.zero;
    }
    /// <summary>
    /// Zooms while keeping the ground point under anchor fixed: the focus shifts by where that
    /// point was minus where it now falls.
    /// </summary>
    private void ZoomAt(float delta, Vector2 anchor) {
        var before=GroundPoint(anchor); Zoom(delta);
        // At the full view Zoom has already centred the focus, so no shift is applied.
        if (zoom < FullBoardZoom - .01f) { focus += before - GroundPoint(anchor); ClampFocus(); PositionCamera(); }
    }
    /// <summary>
    /// The camera sits 22 up and 12 back from the focus and looks at it, a fixed tilt of about 61
    /// degrees from horizontal; being orthographic, only zoom sets the scale.
    /// </summary>
    private void PositionCamera(){ if(!view) return; view.orthographicSize=zoom; view.transform.position=focus+new Vector3(0,22,-12); view.transform.LookAt(focus); }
    /// <summary>
    /// BoardNastaliq uses this to tell which side of a label the camera is on.
    /// </summary>
    public Vector3 TextCameraPosition => view ? view.transform.position : Vector3.up*20;
    /// <summary>
    /// Buffer reused by ProjectText so it does not allocate on each call.
    /// </summary>
    private readonly Vector3[] textProjectionCorners = new Vector3[4];
    /// <summary>
    /// Interpolates the point's viewport position between the surface's lower-left (corner 0) and
    /// upper-right (corner 2) world corners; points behind the camera or outside the view return
    /// false.
    /// </summary>
    public bool ProjectText(Vector3 world, out Vector2 screen) {
        screen = Vector2.zero;
        if (!visible || !surface || !surface.gameObject.activeInHierarchy || !view) return false;
        Vector3 viewport = view.WorldToViewportPoint(world);
        if (viewport.z <= 0 || viewport.x < 0 || viewport.x > 1 || viewport.y < 0 || viewport.y > 1) return false;
        var corners = textProjectionCorners;
        surface.rectTransform.GetWorldCorners(corners);
        screen = new Vector2(Mathf.Lerp(corners[0].x, corners[2].x, viewport.x), Mathf.Lerp(corners[0].y, corners[2].y, viewport.y));
        return true;
    }
    /// <summary>
    /// Ignored during pinches, with more than one touch, or shortly after a drag or pinch. The ray
    /// is cast 80 units on layer 8 and only tile-N hits count: "tile-17" yields 17 after the
    /// five-character prefix.
    /// </summary>
    public void Pick(Vector2 position){ if(!surface||!InputEnabled||pinch||Input.touchCount>1||Time.unscaledTime<suppressClicks) return; RectTransformUtility.ScreenPointToLocalPointInRectangle(surface.rectTransform,position,null,out var local); var rect=surface.rectTransform.rect; if (Physics.Raycast(view.ViewportPointToRay(new Vector3((local.x-rect.x)/rect.width,(local.y-rect.y)/rect.height,0)), out RaycastHit hit, 80, 1 << 8) && hit.transform.name.StartsWith("tile-")) { GameAudio.Play("click"); select?.Invoke(int.Parse(hit.transform.name.Substring(5))); } }
    /// <summary>
    /// Spins the dice during a roll preview. Two or more touches mark a pinch and block taps for
    /// 0.4 s, and the flag clears only once every finger lifts. With both fingers on the surface,
    /// the change in their distance drives ZoomAt around their midpoint: fingers spreading from 300
    /// to 400 px apart give (300 - 400) * 0.012 = -1.2, which zooms in.
    /// </summary>
    void Update(){ if(previewRolling && !animating) for(int i=0;i<2;i++) if(dice[i]) dice[i].Rotate(new Vector3(650,470,530)*Time.unscaledDeltaTime); if (Input.touchCount>=2){pinch=true;suppressClicks=Time.unscaledTime+.4f;} else if(Input.touchCount==0) pinch=false; if(!visible||!surface||!InputEnabled) return; if(Input.touchCount==2){var a=Input.GetTouch(0);var b=Input.GetTouch(1);if(RectTransformUtility.RectangleContainsScreenPoint(surface.rectTransform,a.position)&&RectTransformUtility.RectangleContainsScreenPoint(surface.rectTransform,b.position)){float now=(a.position-a.deltaPosition-(b.position-b.deltaPosition)).magnitude;ZoomAt((now-(a.position-b.position).magnitude)*.012f,(a.position+b.position)*.5f);}}}
    /// <summary>
    /// Releases what Awake and Build created: the shared cube mesh, the world root with table and
    /// lights, the camera, the render texture, the recorded materials and textures, and both
    /// synthesised clips.
    /// </summary>
    void OnDestroy() { if (craftedCube) Destroy(craftedCube); if (world) Destroy(world.gameObject); if (view) Destroy(view.gameObject); if (target) { target.Release(); Destroy(target); } foreach (var m in materials) Destroy(m); foreach (var t in textures) Destroy(t); if (rollSound) Destroy(rollSound); if (stepSound) Destroy(stepSound); }
    /// <summary>
    /// Builds, once, a unit cube with rounded edges, shared by every cube Shape makes.
    /// </summary>
    private Mesh CraftedCube() {
        if (craftedCube) return craftedCube;
        // A light 6x6 bevel per face gives rounded playing pieces without GPU tessellation.
        var vertices=new List<Vector3>(); var normals=new List<Vector3>(); var uvs=new List<Vector2>(); var triangles=new List<int>();
        foreach(var n in new[]{ Vector3.right,Vector3.left,Vector3.up,Vector3.down,Vector3.forward,Vector3.back }) {
            Vector3 a=Vector3.Cross(n,Mathf.Abs(n.y)>.5f?Vector3.forward:Vector3.up).normalized,b=Vector3.Cross(n,a);
            int start=vertices.Count;
            // Each face is a 7x7 grid. Each grid point is clamped into an inner box of plus or
            // minus 0.415, then pushed back out 0.085 in the direction it was clamped, which also
            // becomes its normal: face centres return to 0.5 while edges and corners come out
            // rounded.
            for(int y=0;y<=6;y++) for(int x=0;x<=6;x++) { var p=n*.5f+a*(x/6f-.5f)+b*(y/6f-.5f); var clamped=new Vector3(Mathf.Clamp(p.x,-.415f,.415f),Mathf.Clamp(p.y,-.415f,.415f),Mathf.Clamp(p.z,-.415f,.415f)); var normal=(p-clamped).normalized; vertices.Add(clamped+normal*.085f); normals.Add(normal); uvs.Add(new Vector2(x/6f,y/6f)); }
            // Two triangles per grid cell; rows are 7 vertices wide, hence i+7 and i+8.
            for(int y=0;y<6;y++) for(int x=0;x<6;x++) { int i=start+y*7+x; triangles.AddRange(new[]{i,i+1,i+8,i,i+8,i+7}); }
        }
        craftedCube=new Mesh{ name="Shared softly bevelled tabletop geometry" }; craftedCube.SetVertices(vertices); craftedCube.SetNormals(normals); craftedCube.SetUVs(0,uvs); craftedCube.SetTriangles(triangles,0); craftedCube.RecalculateBounds(); return craftedCube;
    }
    /// <summary>
    /// Lays the inlay art over the felt when the resource exists. Then each side gets a brass rule
    /// and a darker border, and each of the four corners a brass stud capped with a sphere.
    /// </summary>
    private void CraftInlay(Material brass) {
        var art=Resources.Load<Texture2D>("BoardArt/PersianInlay");
        if (art) {
            var patternMat=Mat("#84B8AE",0,.12f); patternMat.mainTexture=art;
            Shape(PrimitiveType.Quad,boardRoot,new Vector3(0,.041f,0),new Vector3(8.92f,8.92f,1),patternMat).localRotation=Quaternion.Euler(90,0,0);
        }
        var pattern=Mat("#087E89",.25f,.55f);
        foreach(int sign in new[]{-1,1}) { Shape(PrimitiveType.Cube,boardRoot,new Vector3(sign*5.77f,.015f,0),new Vector3(.09f,.045f,11.55f),brass); Shape(PrimitiveType.Cube,boardRoot,new Vector3(0,.015f,sign*5.77f),new Vector3(11.55f,.045f,.09f),brass); Shape(PrimitiveType.Cube,boardRoot,new Vector3(sign*5.94f,-.015f,0),new Vector3(.16f,.07f,11.9f),pattern); Shape(PrimitiveType.Cube,boardRoot,new Vector3(0,-.015f,sign*5.94f),new Vector3(11.9f,.07f,.16f),pattern); }
        foreach(int x in new[]{-1,1}) foreach(int z in new[]{-1,1}) { var d=Shape(PrimitiveType.Cylinder,boardRoot,new Vector3(x*5.94f,.04f,z*5.94f),new Vector3(.3f,.025f,.3f),brass); Shape(PrimitiveType.Sphere,d,Vector3.up*.7f,new Vector3(.45f,1,.45f),pattern); }
    }
    /// <summary>
    /// A marble base with a strip of water in front and three potted plants on each side, all under
    /// the landmark root.
    /// </summary>
    private void LandmarkGarden(Transform root) {
        var marble=Mat("#FAEBCD",.05f,.5f); var fountain=Mat("#19BDD0",.3f,.85f); var plants=Mat("#137C67",.05f,.4f);
        Shape(PrimitiveType.Cube,root,new Vector3(0,-.04f,0),new Vector3(3.25f,.16f,1.7f),marble);
        Shape(PrimitiveType.Cube,root,new Vector3(0,.055f,-.61f),new Vector3(2.7f,.035f,.27f),fountain);
        foreach(int side in new[]{-1,1}) for(int i=0;i<3;i++) { var p=new Vector3(side*1.42f,.06f,-.43f+i*.44f); Shape(PrimitiveType.Cylinder,root,p,new Vector3(.24f,.035f,.24f),marble); Shape(PrimitiveType.Capsule,root,p+Vector3.up*.25f,new Vector3(.18f,.28f,.18f),plants); Shape(PrimitiveType.Sphere,root,p+Vector3.up*.47f,new Vector3(.11f,.21f,.11f),plants); }
    }
    /// <summary>
    /// Every piece stands on an enamel base with a metal disc. Car, hat, ship and boot have their
    /// own shapes; any other kind gets a capsule body and a head, with a cube head and an antenna
    /// ball for robot and tilted ears for cat.
    /// </summary>
    private Transform CraftedPiece(string kind, Material metal, Transform parent) {
        var root=new GameObject("Playing piece "+kind).transform; root.SetParent(parent,false);
        var enamel=Mat("#153440",.45f,.65f); var soul=Mat("#F4D38A",.65f,.8f);
        Shape(PrimitiveType.Cylinder,root,new Vector3(0,.035f,0),new Vector3(.46f,.035f,.46f),enamel);
        Shape(PrimitiveType.Cylinder,root,new Vector3(0,.075f,0),new Vector3(.42f,.018f,.42f),metal);
        if (kind == "car") { Shape(PrimitiveType.Cube,root,new Vector3(0,.19f,0),new Vector3(.43f,.16f,.25f),metal); Shape(PrimitiveType.Cube,root,new Vector3(-.04f,.31f,0),new Vector3(.22f,.14f,.22f),soul); foreach(int x in new[]{-1,1}) foreach(int z in new[]{-1,1}) Shape(PrimitiveType.Sphere,root,new Vector3(x*.14f,.16f,z*.13f),new Vector3(.13f,.13f,.07f),enamel); }
        else if (kind == "hat") { Shape(PrimitiveType.Cylinder,root,new Vector3(0,.15f,0),new Vector3(.44f,.035f,.38f),metal); Shape(PrimitiveType.Cylinder,root,new Vector3(0,.31f,0),new Vector3(.27f,.15f,.27f),metal); Shape(PrimitiveType.Cylinder,root,new Vector3(0,.23f,0),new Vector3(.28f,.035f,.28f),soul); }
        else if (kind == "ship") { Shape(PrimitiveType.Sphere,root,new Vector3(0,.19f,0),new Vector3(.44f,.2f,.25f),metal); Shape(PrimitiveType.Cube,root,new Vector3(0,.3f,0),new Vector3(.25f,.14f,.16f),metal); for(int i=0;i<2;i++) Shape(PrimitiveType.Cylinder,root,new Vector3(-.07f+i*.14f,.43f,0),new Vector3(.085f,.1f,.085f),soul); }
        else if (kind == "boot") { Shape(PrimitiveType.Cube,root,new Vector3(.04f,.17f,0),new Vector3(.36f,.15f,.23f),metal); Shape(PrimitiveType.Cube,root,new Vector3(-.08f,.32f,0),new Vector3(.18f,.26f,.22f),metal); for(int i=0;i<3;i++) Shape(PrimitiveType.Cube,root,new Vector3(-.02f,.24f+i*.06f,-.117f),new Vector3(.09f,.018f,.015f),soul); }
        else { Shape(PrimitiveType.Capsule,root,new Vector3(0,.23f,0),new Vector3(.25f,.19f,.25f),metal); Shape(kind=="robot"?PrimitiveType.Cube:PrimitiveType.Sphere,root,new Vector3(0,.46f,0),Vector3.one*.28f,metal); foreach(int x in new[]{-1,1}) { Shape(PrimitiveType.Sphere,root,new Vector3(x*.068f,.48f,-.13f),Vector3.one*.055f,enamel); if(kind=="cat") Shape(PrimitiveType.Cube,root,new Vector3(x*.1f,.59f,0),new Vector3(.1f,.13f,.08f),metal).localRotation=Quaternion.Euler(0,0,x*25); } if(kind=="robot") Shape(PrimitiveType.Sphere,root,new Vector3(0,.66f,0),Vector3.one*.09f,soul); }
        return root;
    }
    /// <summary>
    /// Solo rooms with a cityLevel inside CityNames show that entry; any other room shows the fixed
    /// fallback name.
    /// </summary>
    private string BoardCity(JObject r) => r.Value<bool>("solo") && r.Value<int>("cityLevel") is int index && index >= 0 && index < CityNames.Length ? CityNames[index] : "ایران";
    /// <summary>
    /// Maps a non-property tile to the RuntimeArt icon index drawn on it: card tiles choose by
    /// App.IsChance, utility tile 12 differs from other utilities, and an unlisted kind other than
    /// start gets 7.
    /// </summary>
    private int TileIcon(JToken tile) {
        string kind=tile.Value<string>("kind"); int index=tile.Value<int>("index");
        if(kind=="card") return App.IsChance(index)?0:5; if(kind=="station") return 1; if(kind=="utility") return index==12?3:2;
        if(kind=="tax") return 4; if(kind=="jail") return 6; if(kind=="gojail") return 8; return kind=="start"?10:7;
    }
    private Material TransparentArt(string key,Texture2D texture,float alpha){
        key+="@"+alpha; if (materialCache.TryGetValue(key, out Material cached)) return cached;
        var shader=Resources.Load<Shader>("BoardDecal");
        var m=new Material(shader); m.mainTexture=texture; m.color=new Color(1,1,1,alpha); materials.Add(m); materialCache[key]=m; return m;
    }
    /// <summary>
    /// Icons smaller than one unit are drawn at 0.9 alpha; icon 10, used for the start tile, is
    /// turned 180 degrees about y.
    /// </summary>
    private void Icon(Transform parent,int index,Vector3 position,float size){var m=TransparentArt("abstract"+index,RuntimeArt.Icon(index),size<1?.9f:1); var quad=Shape(PrimitiveType.Quad,parent,position,new Vector3(size,size,1),m); quad.localRotation=Quaternion.Euler(90,index==10?180:0,0);}
    /// <summary>
    /// bottom flips the quad to face down, as on the underside of the drawn card.
    /// </summary>
    private void PersianBack(Transform parent,Vector3 pos,float width,float height,bool bottom=false){var m=TransparentArt("Persian card back",RuntimeArt.CardBack(),1);var q=Shape(PrimitiveType.Quad,parent,pos,new Vector3(width,height,1),m);q.localRotation=Quaternion.Euler(bottom?-90:90,0,0);}
    private void UpdateOwnership(JObject room){
        // Tints each tile top cream when unowned, or the owner's palette colour mixed 45% toward
        // white; an owner id not among players uses index 0. The tint goes through Mat as a hex
        // string, so equal tints share one cached material. A pulse runs only when a tile already
        // had a recorded owner and now has a different non-empty one, so the first pass after
        // Build never pulses.
        foreach(var tile in cells){ string owner=room["deeds"]?[tile.Key.ToString()]?.Value<string>("owner")??""; int idx=0; JArray arr=(JArray)room["players"]; for(int i=0;i<arr.Count;i++) if(arr[i].Value<string>("id")==owner) idx=i; Color color=owner==""?App.Hex("#FFF4DE"):Color.Lerp(App.Hex(Palette[idx%4]),Color.white,.45f); tile.Value.sharedMaterial=Mat("#"+ColorUtility.ToHtmlStringRGB(color),0,.45f); if(owners.TryGetValue(tile.Key,out string previous)&&owner!=""&&previous!=owner) StartCoroutine(OwnershipPulse(tile.Value.transform)); owners[tile.Key]=owner; }
    }
    /// <summary>
    /// Over about one second the tile rises by up to 0.18 along a sine curve, then returns to its
    /// stored scale; a destroyed tile ends the loop.
    /// </summary>
    private IEnumerator OwnershipPulse(Transform tile){ var scale=tile.localScale; for(float t=0;t<1&&tile;t+=Time.unscaledDeltaTime){ tile.localScale=new Vector3(scale.x,scale.y+Mathf.Sin(t*Mathf.PI)*.18f,scale.z); yield return null;} if(tile) tile.localScale=scale; }
    /// <summary>
    /// Non-solo rooms use title image 33.
    /// </summary>
    private void CityTitle(JObject room) {
        // Transparent raster typography restores Nastaliq kerning, joining and
        // diacritics that the 3D text renderer cannot place correctly.
        int index = room.Value<bool>("solo") ? room.Value<int>("cityLevel") : 33;
        var art = Resources.Load<Texture2D>("CityTitles/"+index);
        if (!art) { Text(BoardCity(room), new Vector3(0,.08f,-2.95f), .6f, App.Hex("#E5BD78"), boardRoot, 6, 1); return; }
        // The title keeps the image's aspect ratio at 0.8 high unless that would be wider than
        // 5.8: a 1000x100 image gives width min(5.8, 8) = 5.8 and height 5.8 * 100 / 1000 = 0.58.
        // Missing art falls back to 3D text of BoardCity.
        float height = .8f, width = Mathf.Min(5.8f, height * art.width / art.height); float trimmed = width * art.height / art.width;
        Shape(PrimitiveType.Quad,boardRoot,new Vector3(0,.08f,-2.95f),new Vector3(width,trimmed,1),TransparentArt("title"+index,art,1)).localRotation=Quaternion.Euler(90,0,0);
    }
    private void Landmark(JObject room, Material baseMaterial) {
        int city=room.Value<bool>("solo")?room.Value<int>("cityLevel"):-1;
        string[] motifs={"azadi","bridge","columns","dome","bazaar","clock","wind","bath","tomb","arch","tomb","church","palace","bridge","boat","boat","clock","tower","gate","dome","dome","palace","bath","castle","castle","castle","waterfall","gate","palace","garden","dome"};
        // Solo levels 0..30 index motifs and 31 and above get a boat; non-solo rooms and negative
        // levels get azadi.
        string motif = city>=31?"boat" : (city>=0 && city<31) ? motifs[city] : "azadi";
        // The landmark sits 1.65 units toward the far side of the centre, on its garden.
        var root=new GameObject("City landmark "+BoardCity(room)).transform; root.SetParent(boardRoot,false); root.localPosition=new Vector3(0,.12f,1.65f);
        LandmarkGarden(root); var marble=Mat("#E3C389",.15f,.4f); var water=Mat("#16AEB4",.25f,.6f);
        Shape(PrimitiveType.Cube,root,Vector3.zero,new Vector3(2.6f,.14f,1.2f),baseMaterial);
        // Two leaning legs, a top block and five water-coloured slats.
        if (motif=="azadi") { var g=Mat("#F4E7C7",.12f,.5f); foreach(int s in new[]{-1,1}) Shape(PrimitiveType.Cube,root,new Vector3(s*.42f,.7f,0),new Vector3(.28f,1.5f,.55f),g).localRotation=Quaternion.Euler(0,0,s*18); Shape(PrimitiveType.Cube,root,new Vector3(0,1.4f,0),new Vector3(.67f,.55f,.55f),g); for(int i=0;i<5;i++) Shape(PrimitiveType.Cube,root,new Vector3(-.24f+i*.12f,1.5f,-.28f),new Vector3(.035f,.3f,.02f),water);} 
        else if (motif=="bridge"||motif=="arch"||motif=="gate") { int count=motif=="bridge"?7:2; for(int i=0;i<count;i++){float x=count==2?(i==0?-.45f:.45f):-1.1f+i*.36f; var p=Shape(PrimitiveType.Cube,root,new Vector3(x,.4f,0),new Vector3(motif=="azadi"?.25f:.16f,.7f,.5f),marble); if(motif=="azadi") p.localRotation=Quaternion.Euler(0,0,i==0?-15:15);} Shape(PrimitiveType.Cube,root,new Vector3(0,.8f,0),new Vector3(motif=="bridge"?2.5f:1.25f,.2f,.6f),marble);}
        else if (motif=="columns"||motif=="tomb") { int cols=motif=="columns"?6:8; for(int i=0;i<cols;i++){float a=i*Mathf.PI*2/cols; Shape(PrimitiveType.Cylinder,root,new Vector3(Mathf.Cos(a)*.7f,.45f,Mathf.Sin(a)*.3f),new Vector3(.13f,.45f,.13f),marble);} Shape(PrimitiveType.Cube,root,new Vector3(0,.95f,0),new Vector3(1.7f,.14f,.8f),marble);}
        else if (motif=="boat") { Shape(PrimitiveType.Sphere,root,new Vector3(0,.2f,0),new Vector3(2,.3f,.65f),marble); Shape(PrimitiveType.Cylinder,root,new Vector3(0,.75f,0),new Vector3(.07f,.65f,.07f),marble); Shape(PrimitiveType.Cube,root,new Vector3(.3f,.85f,0),new Vector3(.65f,.65f,.04f),water);}
        else if (motif=="waterfall"||motif=="garden") { for(int i=0;i<4;i++) Shape(PrimitiveType.Cube,root,new Vector3(-.7f+i*.45f,.15f+i*.12f,0),new Vector3(.5f,.3f+i*.24f,.8f),marble); Shape(PrimitiveType.Cube,root,new Vector3(.4f,.5f,-.43f),new Vector3(.35f,.85f,.035f),water);}
        else { Shape(PrimitiveType.Cube,root,new Vector3(0,.35f,0),new Vector3(1.6f,.6f,.7f),marble); if(motif=="dome"||motif=="bath"||motif=="bazaar") Shape(PrimitiveType.Sphere,root,new Vector3(0,.75f,0),new Vector3(.9f,.7f,.8f),water); else if(motif=="castle"||motif=="palace") { foreach(int i in new[]{-1,1}) Shape(PrimitiveType.Cylinder,root,new Vector3(i*.8f,.5f,0),new Vector3(.35f,.55f,.35f),marble);} else { Shape(PrimitiveType.Cube,root,new Vector3(0,.95f,0),new Vector3(.4f,.8f,.4f),marble); if(motif=="clock") Shape(PrimitiveType.Sphere,root,new Vector3(0,1.15f,-.23f),new Vector3(.25f,.25f,.04f),water); if(motif=="church") {Shape(PrimitiveType.Cube,root,new Vector3(0,1.6f,0),new Vector3(.07f,.4f,.07f),marble); Shape(PrimitiveType.Cube,root,new Vector3(0,1.65f,0),new Vector3(.3f,.07f,.07f),marble);} } }
    }
}
}
namespace Jaltador {
using UnityEngine.EventSystems; using UnityEngine.UIElements;
/// <summary>
/// Sits on the board's viewport and hands the player's pointer input to the board: a tap picks a
/// tile, a drag pans and the mouse wheel zooms. Board3D.Update reads two-finger pinches itself.
/// </summary>
public sealed class BoardSurface : MonoBehaviour, IPointerClickHandler, IDragHandler, IScrollHandler {
    /// <summary>
    /// Set by Board3D.Attach right after this component is added.
    /// </summary>
    public Board3D Board;
    /// <summary>
    /// Pick applies its own input, pinch and post-drag checks.
    /// </summary>
    public void OnPointerClick(PointerEventData e) { Board.Pick(e.position); }
    public void OnDrag(PointerEventData e) { Board.Pan(e.delta); }
    // Wheel up zooms in: each notch takes 0.5 off the orthographic half-height.
    public void OnScroll(PointerEventData e) { if (Board.InputEnabled) Board.Zoom(-e.scrollDelta.y*.5f); }
}
/// <summary>
/// Draws one board label in Nastaliq on a UI Toolkit panel, as NastaliqOverlay does for uGUI
/// text, fitted into maxWidth by maxHeight board units the way FitText fits other labels. The
/// label's TextMesh is hidden while the Nastaliq label shows.
/// </summary>
public sealed class BoardNastaliq : MonoBehaviour {
    /// <summary>
    /// Static, so one UI Toolkit document serves every BoardNastaliq; the first one initialised
    /// creates it.
    /// </summary>
    private static UIDocument document;
    private Board3D board; private Label label; private MeshRenderer mesh; private float width, height; private Vector2 measured;
    /// <summary>
    /// Called by Board3D.Text right after AddComponent, before LateUpdate can run.
    /// </summary>
    public void Initialize(Board3D board, string value, float maxWidth, float maxHeight, Color color) {
        this.board=board; width=maxWidth; height=maxHeight; mesh=GetComponent<MeshRenderer>();
        // One panel serves every board label. It sorts at 0.5, above the page canvas (0) and below
        // NastaliqOverlay's panel and every modal, so modals cover the board's labels.
        // NastaliqOverlay's face serves them too, so the font atlases are made once.
        if (!document) { var panel=Instantiate(Resources.Load<PanelSettings>("NastaliqPanel")); panel.name="Board Nastaliq panel"; panel.scaleMode=PanelScaleMode.ConstantPixelSize; panel.sortingOrder=.5f; panel.textSettings=ScriptableObject.CreateInstance<PanelTextSettings>(); panel.textSettings.defaultFontAsset=NastaliqOverlay.Face;
            // The host survives scene loads, and its root ignores picking so taps still reach the
            // board's surface.
            var host=new GameObject("Board Nastaliq labels"); DontDestroyOnLoad(host); document=host.AddComponent<UIDocument>(); document.panelSettings=panel; document.rootVisualElement.pickingMode=PickingMode.Ignore; }
        // The label starts hidden and absolutely placed; LateUpdate sizes and shows it.
        label=new Label(value){ pickingMode=PickingMode.Ignore, enableRichText=false, languageDirection=LanguageDirection.RTL };
        label.style.position=Position.Absolute; label.style.marginLeft=label.style.marginRight=label.style.marginTop=label.style.marginBottom=0; label.style.paddingLeft=label.style.paddingRight=label.style.paddingTop=label.style.paddingBottom=0;
        label.style.unityTextGenerator=TextGeneratorType.Advanced; label.style.unityFontDefinition=FontDefinition.FromSDFFont(NastaliqOverlay.Face); label.style.unityTextAlign=TextAnchor.MiddleCenter; label.style.whiteSpace=WhiteSpace.NoWrap; label.style.color=color; label.style.display=DisplayStyle.None;
        document.rootVisualElement.Add(label);
    }
    void LateUpdate() {
        // The label's box is projected edge by edge, so it shows only while the whole box is on the
        // board's viewport and the camera is on the text's front side (TextMesh faces -forward).
        Vector3 p=transform.position, right=transform.right*width*.5f, up=transform.up*height*.5f; Vector2 left=default, rightEdge=default, bottom=default, top=default;
        // Four edge midpoints are projected; if any falls outside the view, the label hides and
        // the 3D text shows instead.
        bool shown = Vector3.Dot(board.TextCameraPosition-p, -transform.forward) > 0 && board.ProjectText(p-right, out left) && board.ProjectText(p+right, out rightEdge) && board.ProjectText(p-up, out bottom) && board.ProjectText(p+up, out top);
        // The text is measured once at 100 px; the font then scales linearly to fit both sides.
        if (shown && measured==Vector2.zero && label.panel!=null) { label.style.fontSize=100; measured=label.MeasureTextSize(label.text,0,VisualElement.MeasureMode.Undefined,0,VisualElement.MeasureMode.Undefined); }
        shown &= measured.x>0 && measured.y>0;
        // The TextMesh and the label are exclusive: exactly one of them shows in each frame.
        mesh.enabled=!shown; label.style.display=shown ? DisplayStyle.Flex : DisplayStyle.None; if (!shown) return;
        // Example: text measured at 200 by 100 at 100 px and projected into a 50 by 40 box gets
        // 100 * min(0.25, 0.4) = 25 px.
        float w=(rightEdge-left).magnitude, h=(top-bottom).magnitude; Vector2 center=(left+rightEdge)*.5f;
        // UI Toolkit measures y from the top of the screen, so y is flipped.
        label.style.left=center.x-w*.5f; label.style.top=Screen.height-center.y-h*.5f; label.style.width=w; label.style.height=h; label.style.fontSize=100*Mathf.Min(w/measured.x, h/measured.y);
    }
    /// <summary>
    /// Takes the label off the shared panel when the engraving is destroyed, for instance when
    /// Build destroys the table.
    /// </summary>
    void OnDestroy() { label?.RemoveFromHierarchy(); }
}
}
