/*
 * Bakes square sprite icons for item and creature prefabs at runtime. Callers get a fallback
 * sprite at once and the baked one later through callbacks. Request files a job under a key built
 * from kind, name and size. Pump renders at most one job per frame, once the job's prefab resolves
 * or the job has waited 300 frames. Render copies the visible meshes onto a private layer and
 * shoots them against black and then white backdrops to recover alpha. The static collections are
 * shared state that the Ledger entry registered by Init clears.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using HarmonyLib; using UnityEngine;
namespace CyriBex.Core{
public static class IconBake{
 /// <summary>
 /// Layer 31 is used because a culling mask of int.MinValue sets only bit 31, so the bake camera
 /// and light see only the copied nodes.
 /// </summary>
 static Cubemap studio; const int Layer=31;
 /// <summary>
 /// The cleanup destroys every owned texture, sprite and cubemap and resets all queues. A destroyed
 /// studio cubemap then fails Unity's bool check, so Studio rebuilds it.
 /// </summary>
 internal static void Init(){Ledger.Add("baked icon session",()=>{foreach(var b in Owned)if(b)UnityEngine.Object.Destroy(b);Owned.Clear();Cache.Clear();Failures.Clear();Pending.Clear();lastFrame=-1;});}
 public static Sprite Request(string name,int size,Sprite donorIcon,Action<Sprite>ready=null){return Request(name,size,donorIcon,ready,false);}
 public static Sprite RequestCreature(string name,int size,Sprite fallback,Action<Sprite>ready=null){return Request(name,size,fallback,ready,true);}
 /// <summary>
 /// Returns the donor sprite unless the key is already cached; on a cache hit the callback fires
 /// synchronously. Creature "Axe" at 64 keys as "creature/Axe/64" and item "Axe" at 64 as "Axe/64".
 /// A repeat request for a pending key keeps the first job's fallback and start frame, and adds its
 /// callback only if that delegate is not already queued.
 /// </summary>
 static Sprite Request(string name,int size,Sprite donorIcon,Action<Sprite>ready,bool creature){
  var supported=SystemInfo.graphicsDeviceType!=UnityEngine.Rendering.GraphicsDeviceType.Null;
  if(!(creature?IconBakeRules.CanQueueCreature(name,size,supported):IconBakeRules.CanQueue(name,size,supported)))return donorIcon;
  var key=(creature?"creature/":"")+name+"/"+size;
  if(Cache.TryGetValue(key,out var cached)){ready?.Invoke(cached);return cached;}
  if(!Pending.TryGetValue(key,out var job)){job=new Job{Name=name,Size=size,Fallback=donorIcon,RequestedFrame=Time.frameCount,Creature=creature};Pending.Add(key,job);}
  if(ready!=null&&!job.Ready.Contains(ready))job.Ready.Add(ready);
  return donorIcon;
 }
 static GameObject Prefab(Job job){return job.Creature?(!ZNetScene.instance?null:ZNetScene.instance.GetPrefab(job.Name)):RuntimePrefabs.Get(job.Name);}
 internal static void Pump(){
  // The bake runs only when jobs are pending and this frame number differs from the last processed
  // one, which allows one render per frame.
  RuntimePrefabs.Pump();if(!IconBakeRules.CanProcess(Time.frameCount,lastFrame,Pending.Count))return;lastFrame=Time.frameCount;
  // Takes the first ready job in dictionary order. If the job has expired with no prefab, Render
  // gets null and the callbacks receive the fallback.
  var item=default(KeyValuePair<string,Job>);foreach(var pair in Pending)if(Prefab(pair.Value)||IconBakeRules.RequestExpired(pair.Value.RequestedFrame,Time.frameCount)){item=pair;break;}
  if(item.Value==null)return;
  var prefab=Prefab(item.Value);Pending.Remove(item.Key);var sprite=item.Value.Fallback;var threw=false;
  try{sprite=Render(item.Value,prefab)??sprite;}catch(Exception e){threw=true;MwLog.Warn("icon bake "+item.Value.Name+": "+e.Message);}
  // Only exceptions count as failures. Throws one and two cache nothing; the third caches the
  // fallback, so the key stops retrying. A non-throwing run with a prefab caches its result, or
  // the fallback if Render returned null.
  var failures=0;Failures.TryGetValue(item.Key,out failures);if(threw)Failures[item.Key]=++failures;
  if(IconBakeRules.ShouldCache(prefab,threw,failures)){Cache[item.Key]=sprite;Failures.Remove(item.Key);}else if(!threw)Failures.Remove(item.Key);
  foreach(var callback in item.Value.Ready){try{callback(sprite);}catch(Exception e){MwLog.Warn("icon callback: "+e.Message);}}
 }
 /// <summary>
 /// Returns null, which keeps the fallback, in any of these cases: the prefab lacks the component
 /// for its kind, the game names layer 31, no enabled mesh is found, the bounds are degenerate, or
 /// the image is too sparse.
 /// </summary>
 static Sprite Render(Job job,GameObject prefab){
  if(!prefab||(job.Creature?!prefab.GetComponent<Character>():!prefab.GetComponent<ItemDrop>()))return null;
  if(!string.IsNullOrEmpty(LayerMask.LayerToName(Layer))){MwLog.WarnOnce("IconBake.layer","Icon bake layer is reserved by the game; using donor icons.");return null;}
  var host=new GameObject("CyriBex.IconBake");host.SetActive(false);host.transform.position=new Vector3(10000,-10000,10000);
  var meshes=new List<Mesh>();RenderTexture temp=null;Texture2D pixels=null;Texture2D scratch=null;Sprite sprite=null;
  var previousActive=RenderTexture.active;
  try{
   var excluded=new HashSet<Renderer>();
   // Renderers found in a lower LOD but not in LOD 0 are excluded, so only the most detailed level
   // is copied.
   foreach(var group in prefab.GetComponentsInChildren<LODGroup>(true)){var lods=group.GetLODs();if(lods.Length==0)continue;var first=new HashSet<Renderer>(lods[0].renderers);foreach(var lod in lods.Skip(1))foreach(var r in lod.renderers)if(!first.Contains(r))excluded.Add(r);}
   var root=CopyVisual(prefab.transform,host.transform,meshes,excluded);
   // Activation must come first, because the query below skips inactive objects.
   host.SetActive(true);
   var renderers=root.GetComponentsInChildren<MeshRenderer>(false).Where(r=>r.enabled).ToArray();
   if(renderers.Length==0)return null;
   var bounds=renderers[0].bounds;foreach(var r in renderers.Skip(1))bounds.Encapsulate(r.bounds);
   if(bounds.size.sqrMagnitude<1e-6f)return null;
   var cameraObject=new GameObject("Camera");cameraObject.transform.SetParent(host.transform,false);
   var camera=cameraObject.AddComponent<Camera>();camera.enabled=false;camera.orthographic=true;
   // The orthographic size set here is only a first guess; Aim replaces it.
   camera.orthographicSize=bounds.extents.magnitude*1.1f;camera.aspect=1f;camera.clearFlags=CameraClearFlags.SolidColor;camera.cullingMask=int.MinValue;camera.allowHDR=false;camera.allowMSAA=false;
   // Distance is three times the bounds diagonal but at least 1; for example, a diagonal of 0.2
   // gives 1 and a far plane of 2. Creatures are viewed mostly from +z, items mostly from above.
   var distance=Mathf.Max(1f,bounds.size.magnitude*3f);
   camera.transform.position=bounds.center+(job.Creature?new Vector3(.3f,.15f,1):new Vector3(.2f,1,-.4f)).normalized*distance;camera.transform.LookAt(bounds.center);camera.nearClipPlane=.01f;camera.farClipPlane=distance*2;Aim(camera,renderers,bounds.center);
   var lightObject=new GameObject("Light");lightObject.transform.SetParent(host.transform,false);lightObject.transform.rotation=camera.transform.rotation;
   var light=lightObject.AddComponent<Light>();light.type=LightType.Directional;light.intensity=1.3f;light.cullingMask=int.MinValue;light.shadows=LightShadows.None;
   temp=RenderTexture.GetTemporary(job.Size,job.Size,24,RenderTextureFormat.ARGB32);camera.targetTexture=temp;
   host.SetActive(true);
   // Bit 31 is cleared from every other enabled light during the captures, so scene lighting does
   // not reach the copy. The masks are restored by index in finally.
   var retained=UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Where(l=>l!=light&&l.enabled).ToArray();
   var masks=retained.Select(l=>l.cullingMask).ToArray();
   var fog=RenderSettings.fog;var ambientMode=RenderSettings.ambientMode;var ambient=RenderSettings.ambientLight;var reflectionIntensity=RenderSettings.reflectionIntensity;
   var reflectionMode=RenderSettings.defaultReflectionMode;var reflection=RenderSettings.customReflectionTexture;
   scratch=new Texture2D(job.Size,job.Size,TextureFormat.RGBA32,false);
   Color32[] onBlack,onWhite;
   try{
    for(var i=0;i<retained.Length;i++)retained[i].cullingMask&=int.MaxValue;RenderSettings.fog=false;RenderSettings.ambientMode=UnityEngine.Rendering.AmbientMode.Flat;RenderSettings.ambientLight=new Color(.45f,.45f,.45f);
    RenderSettings.defaultReflectionMode=UnityEngine.Rendering.DefaultReflectionMode.Custom;RenderSettings.customReflectionTexture=Studio();RenderSettings.reflectionIntensity=1f;
    // Matte compares these two renders to find how much backdrop shows through each pixel.
    onBlack=Capture(camera,scratch,Color.black);onWhite=Capture(camera,scratch,Color.white);
   }finally{
    for(var i=0;i<retained.Length;i++)if(retained[i])retained[i].cullingMask=masks[i];RenderSettings.fog=fog;RenderSettings.ambientMode=ambientMode;RenderSettings.ambientLight=ambient;RenderSettings.defaultReflectionMode=reflectionMode;RenderSettings.customReflectionTexture=reflection;RenderSettings.reflectionIntensity=reflectionIntensity;
   }
   var packed=Cover(onBlack,onWhite,out var covered,out var brightness);
   // At least 1% of pixels must be covered. A 64 by 64 icon (4096 pixels) therefore needs 41
   // pixels with brightness 16 or more.
   if(!IconBakeRules.Usable(covered,packed.Length,brightness)){MwLog.WarnOnce("IconBake.blank."+job.Name,"Icon bake for "+job.Name+" drew nothing visible; keeping the source item's icon.");return null;}
   pixels=new Texture2D(job.Size,job.Size,TextureFormat.RGBA32,true);
   pixels.SetPixels32(packed);pixels.Apply(true,true);pixels.wrapMode=TextureWrapMode.Clamp;pixels.filterMode=FilterMode.Trilinear;
   sprite=Sprite.Create(pixels,new Rect(0,0,job.Size,job.Size),new Vector2(.5f,.5f),100);sprite.name="CyriBex.Icon."+job.Name+"."+job.Size;
   Owned.Add(pixels);Owned.Add(sprite);return sprite;
  }catch{if(sprite)UnityEngine.Object.Destroy(sprite);if(pixels)UnityEngine.Object.Destroy(pixels);throw;}finally{host.SetActive(false);RenderTexture.active=previousActive;if(temp)RenderTexture.ReleaseTemporary(temp);if(scratch)UnityEngine.Object.Destroy(scratch);foreach(var m in meshes)UnityEngine.Object.Destroy(m);UnityEngine.Object.Destroy(host);}
 }
 /// <summary>
 /// Projects the eight corners of each mesh's local bounds, moved to world space, onto the camera's
 /// right and up axes relative to the centre. Frame turns these points into a roll, an offset and a
 /// half-size, and the camera is rolled, shifted and resized to match.
 /// </summary>
 static void Aim(Camera camera,MeshRenderer[] renderers,Vector3 centre){
  var t=camera.transform;var right=t.right;var up=t.up;var xs=new List<float>();var ys=new List<float>();
  foreach(var renderer in renderers){
   var filter=renderer.GetComponent<MeshFilter>();if(filter==null||filter.sharedMesh==null)continue;
   var hasMesh=filter.sharedMesh.bounds.size.sqrMagnitude>0;
   var bounds=hasMesh?filter.sharedMesh.bounds:renderer.bounds;
   for(var corner=0;corner<8;corner++){
    // Bits 0, 1 and 2 of corner pick the x, y and z signs; for example, corner 5 gives (+x, -y,
    // +z).
    var point=bounds.center+Vector3.Scale(bounds.extents,new Vector3((corner&1)==0?-1:1,(corner&2)==0?-1:1,(corner&4)==0?-1:1));
    if(hasMesh)point=renderer.transform.TransformPoint(point);
    var relative=point-centre;xs.Add(Vector3.Dot(relative,right));ys.Add(Vector3.Dot(relative,up));
   }
  }
  var frame=IconBakeRules.Frame(xs,ys);if(frame.Half<.0001f)return;
  var cos=Mathf.Cos(frame.Roll);var sin=Mathf.Sin(frame.Roll);var worldRight=right*cos+up*sin;var worldUp=up*cos-right*sin;
  t.rotation=Quaternion.LookRotation(t.forward,worldUp);t.position+=worldRight*frame.X+worldUp*frame.Y;camera.orthographicSize=frame.Half;
 }
 static Color32[] Capture(Camera camera,Texture2D scratch,Color backdrop){
  camera.backgroundColor=backdrop;camera.Render();RenderTexture.active=camera.targetTexture;scratch.ReadPixels(new Rect(0,0,scratch.width,scratch.height),0,0);return scratch.GetPixels32();
 }
 /// <summary>
 /// Red goes in the top byte, so (255, 128, 0, 255) becomes 0xFF8000FF.
 /// </summary>
 static uint Pack(Color32 pixel){return ((uint)pixel.r<<24)|((uint)pixel.g<<16)|((uint)pixel.b<<8)|pixel.a;}
 static Color32[] Cover(Color32[] onBlack,Color32[] onWhite,out int covered,out long brightness){
  var result=new Color32[onBlack.Length];covered=0;brightness=0;
  for(var i=0;i<result.Length;i++){var packed=IconBakeRules.Matte(Pack(onBlack[i]),Pack(onWhite[i]));var color=new Color32((byte)(packed>>24),(byte)(packed>>16),(byte)(packed>>8),(byte)packed);result[i]=color;var level=IconBakeRules.VisibleBrightness(packed);if(level>=16){covered++;brightness+=level;}}
  return result;
 }
 static Cubemap Studio(){
  if(studio)return studio;
  studio=new Cubemap(16,TextureFormat.RGBA32,false);
  foreach(var face in new[]{CubemapFace.PositiveX,CubemapFace.NegativeX,CubemapFace.PositiveY,CubemapFace.NegativeY,CubemapFace.PositiveZ,CubemapFace.NegativeZ}){
   var value=face==CubemapFace.PositiveY?.95f:(face==CubemapFace.NegativeY?.40f:.7f);var pixels=new Color[256];
   for(var i=0;i<pixels.Length;i++)pixels[i]=new Color(value,value,value,1);studio.SetPixels(pixels,face);
  }
  studio.Apply(false);Owned.Add(studio);return studio;
 }
 /// <summary>
 /// Mirrors the hierarchy with the same local transforms, activeSelf and the bake layer. A skinned
 /// mesh is baked at its current pose into a new mesh, which is listed for destruction; a static
 /// mesh is shared with the source. Nodes that are skipped are still created, so their children
 /// keep their place.
 /// </summary>
 static GameObject CopyVisual(Transform source,Transform parent,List<Mesh> meshes,HashSet<Renderer> excluded){
  var node=new GameObject(source.name){layer=Layer};node.transform.SetParent(parent,false);node.transform.localPosition=source.localPosition;node.transform.localRotation=source.localRotation;node.transform.localScale=source.localScale;node.SetActive(source.gameObject.activeSelf);
  var skinned=source.GetComponent<SkinnedMeshRenderer>();var renderer=source.GetComponent<MeshRenderer>();var filter=source.GetComponent<MeshFilter>();
  Mesh mesh=null;Material[] materials=null;
  if(skinned&&!excluded.Contains(skinned)&&skinned.enabled&&skinned.sharedMesh!=null){mesh=new Mesh();meshes.Add(mesh);skinned.BakeMesh(mesh);materials=skinned.sharedMaterials;}
  else if(renderer&&!excluded.Contains(renderer)&&renderer.enabled&&filter){mesh=filter.sharedMesh;materials=renderer.sharedMaterials;}
  if(mesh){
   var outFilter=node.AddComponent<MeshFilter>();outFilter.sharedMesh=mesh;
   var outRenderer=node.AddComponent<MeshRenderer>();outRenderer.sharedMaterials=materials;outRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;outRenderer.receiveShadows=false;
  }
  foreach(Transform child in source)CopyVisual(child,node.transform,meshes,excluded);return node;
 }
 static readonly Dictionary<string,Sprite> Cache=new Dictionary<string,Sprite>();
 static readonly Dictionary<string,int> Failures=new Dictionary<string,int>();
 static readonly Dictionary<string,Job> Pending=new Dictionary<string,Job>();
 static readonly List<UnityEngine.Object> Owned=new List<UnityEngine.Object>();static int lastFrame=-1;
 sealed class Job{public string Name;public int Size;public Sprite Fallback;public bool Creature;public int RequestedFrame;public readonly List<Action<Sprite>> Ready=new List<Action<Sprite>>();}
}
public static class IconBakeRules{
 public const int MaxRenderFailures=3,MinCoverPermille=10,MinBrightness=16;public const float FrameMargin=1.06f,LongItem=3f;
 public struct IconFrame{public float X,Y,Half,Roll;}
 /// <summary>
 /// Caches when a prefab was present and the bake either did not throw or has thrown
 /// MaxRenderFailures (3) times.
 /// </summary>
 public static bool ShouldCache(bool prefabPresent,bool threw,int failures){return prefabPresent&&(!threw||failures>=MaxRenderFailures);}
 public static bool CanQueue(string name,int size,bool graphics){return RuntimePrefabRules.ValidName(name)&&(size==64||size==128)&&graphics;}
 public static bool CanQueueCreature(string name,int size,bool graphics){return !string.IsNullOrEmpty(name)&&(size==64||size==128)&&graphics;}
 /// <summary>
 /// The unchecked subtraction gives the right frame difference even if the counter wraps.
 /// </summary>
 public static bool RequestExpired(int requestedFrame,int frame){return unchecked(frame-requestedFrame)>=300;}
 public static bool CanBake(string name,int size,bool registered,bool item,bool graphics){return RuntimePrefabRules.ValidName(name)&&(size==64||size==128)&&registered&&item&&graphics;}
 public static bool CanProcess(int frame,int lastFrame,int pending){return pending>0&&frame!=lastFrame;}
 public static bool Usable(int covered,int total,long brightness){return total>0&&covered>0&&covered*1000L>=total*MinCoverPermille&&brightness>=covered*(long)MinBrightness;}
 /// <summary>
 /// The largest white-minus-black gap across red, green and blue sets alpha to 255 minus that gap,
 /// raised to at least the brightest black-backdrop channel. Each channel is then unpremultiplied
 /// with rounding. Black (50,50,50) against white (178,178,178) gives a gap of 128 and alpha 127,
 /// and each channel becomes (50·255+63)/127 = 100.
 /// </summary>
 public static uint Matte(uint onBlack,uint onWhite){
  var gap=0;for(var shift=24;shift>=8;shift-=8)gap=Math.Max(gap,(int)((onWhite>>shift)&255)-(int)((onBlack>>shift)&255));
  var alpha=255-Math.Min(255,gap);for(var shift=24;shift>=8;shift-=8)alpha=Math.Max(alpha,(int)((onBlack>>shift)&255));
  if(alpha<=0)return 0;var result=(uint)alpha;for(var shift=24;shift>=8;shift-=8)result|=(uint)Math.Min(255,((long)((onBlack>>shift)&255)*255+alpha/2)/alpha)<<shift;return result;
 }
 /// <summary>
 /// The brightest channel scaled by alpha; for example, (100,100,100,127) gives 49.
 /// </summary>
 public static int VisibleBrightness(uint pixel){return (int)(Math.Max((pixel>>24)&255,Math.Max((pixel>>16)&255,(pixel>>8)&255))*(pixel&255)/255);}
 /// <summary>
 /// Finds the principal axes from the covariance sums. When the major eigenvalue is at least nine
 /// times the minor, the roll is the axis angle minus 45 degrees, which lays long objects along the
 /// icon's diagonal. Points (-1,0) and (1,0) get a roll of -45 degrees and a Half of 0.75, against
 /// 1.06 without the roll.
 /// </summary>
 public static IconFrame Frame(IReadOnlyList<float>xs,IReadOnlyList<float>ys){
  var result=new IconFrame();var count=xs==null||ys==null?0:Math.Min(xs.Count,ys.Count);if(count==0)return result;
  double meanX=0,meanY=0;for(var i=0;i<count;i++){meanX+=xs[i];meanY+=ys[i];}meanX/=count;meanY/=count;
  double sumXX=0,sumYY=0,sumXY=0;for(var i=0;i<count;i++){var x=xs[i]-meanX;var y=ys[i]-meanY;sumXX+=x*x;sumYY+=y*y;sumXY+=x*y;}
  var discriminant=Math.Sqrt((sumXX-sumYY)*(sumXX-sumYY)/4+sumXY*sumXY);
  var major=(sumXX+sumYY)/2+discriminant;var minor=(sumXX+sumYY)/2-discriminant;
  var roll=0.0;if(major>0&&minor*3*3<=major){roll=Math.Atan2(2*sumXY,sumXX-sumYY)/2-Math.PI/4;if(roll<=-Math.PI/2)roll+=Math.PI;}
  var cos=Math.Cos(roll);var sin=Math.Sin(roll);var minX=double.MaxValue;var maxX=double.MinValue;var minY=double.MaxValue;var maxY=double.MinValue;
  for(var i=0;i<count;i++){var x=xs[i]*cos+ys[i]*sin;var y=ys[i]*cos-xs[i]*sin;minX=Math.Min(minX,x);maxX=Math.Max(maxX,x);minY=Math.Min(minY,y);maxY=Math.Max(maxY,y);}
  result.X=(float)((minX+maxX)/2);result.Y=(float)((minY+maxY)/2);result.Half=(float)(Math.Max(maxX-minX,maxY-minY)/2*FrameMargin);result.Roll=(float)roll;return result;
 }
}
}
