/*
 * Stages a scripted scene at a shop: handing over the paper sends the trader to an anvil where a
 * copper block appears. Over 26 hammer blows a glowing spark strikes points around a growing golem
 * while the block's pixels vanish, until the golem stands whole and is moved onto the counter.
 * Given starts the Forge coroutine, which drives MakeBlock, MakeOrb, Orb and Blow in turn. The
 * static Busy flag is shared by every forge: Given sets it, Done clears it, and Abort or OnDestroy
 * may. Sounds load once into static clip arrays, which stay empty until their files are read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// TESTIFICATE's forge: the paper, given, becomes a copper block on the anvil, which he
    /// hammers away blow by blow until a copper golem stands in its place. The golem is then
    /// put on the counter, where it waits.
    /// </summary>
    public class CuprumForge : MonoBehaviour
    {
        /// <summary>
        /// C scales every anvil-local offset and size here, so one block unit becomes 1.25 scene
        /// units; BlockSize is the copper block's edge before that scaling (0.62 × 1.25 = 0.775).
        /// </summary>
        const float C=1.25f, AnvilYaw=23f, BlockSize=.62f, CounterYaw=135f;
        /// <summary>
        /// Blow i reports progress i/26, so the last blow reaches exactly 1.
        /// </summary>
        const int Blows=26;

        /// <summary>
        /// Anvil position in the shop's local space before scaling by C; it also sets the line of
        /// the trader's walk.
        /// </summary>
        static readonly Vector3 AnvilAt=new Vector3(2.6f,0f,1.65f);
        // where the golem waits on the counter
        static readonly Vector3 CounterSpot=new Vector3(-1.35f,1f,-0.5f);

        /// <summary>
        /// Each array starts empty so Play can be called before loading ends; Load replaces the
        /// whole array once its files are read.
        /// </summary>
        internal static AudioClip[] Hammer=new AudioClip[0];
        internal static AudioClip[] Portal=new AudioClip[0];
        internal static AudioClip[] Wake=new AudioClip[0];
        internal static AudioClip[] GolemSpawn=new AudioClip[0], GolemSpin=new AudioClip[0],
            GolemWave=new AudioClip[0], GolemStep=new AudioClip[0];
        /// <summary>
        /// Shared by all forges: while it is true, Given ignores any further paper at any shop.
        /// </summary>
        internal static bool Busy;

        TestificateShop shop;
        Transform anvil;
        GameObject block, orb;
        Texture2D blockTex;
        /// <summary>
        /// The pixels Blow edits in place and uploads again, so the wear builds up blow by blow.
        /// </summary>
        Color32[] blockPx;
        /// <summary>
        /// One fixed threshold per pixel in [0,1); a pixel vanishes once progress passes it.
        /// </summary>
        float[] blockTurn;
        CuprumGolem golem;
        /// <summary>
        /// Null when no Forge coroutine is running.
        /// </summary>
        Coroutine run;

        /// <summary>
        /// Set once and never cleared in this class, so the clips load only once per process.
        /// </summary>
        static bool soundsLoading;

        /// <summary>The clips, once, from the pack's folder.</summary>
        internal static void LoadSounds()
        {
            // Without the plugin instance there is nothing to run the coroutines on; the flag is
            // set only after this check, so a later call can still try.
            if (soundsLoading || Plugin.Instance == null) return;
            soundsLoading = true;
            // The count selects numbered files: 6 means hammer1.ogg to hammer6.ogg, while 0 means
            // a single unnumbered file such as wake.ogg.
            Plugin.Instance.StartCoroutine(Load("hammer", 6, c=>Hammer=c));
            Plugin.Instance.StartCoroutine(Load("portal", 2, c=>Portal=c));
            Plugin.Instance.StartCoroutine(Load("wake", 0, c=>Wake=c));
            Plugin.Instance.StartCoroutine(Load("golem_spawn", 0, c=>GolemSpawn=c));
            Plugin.Instance.StartCoroutine(Load("golem_spin", 7, c=>GolemSpin=c));
            Plugin.Instance.StartCoroutine(Load("golem_wave", 0, c=>GolemWave=c));
            Plugin.Instance.StartCoroutine(Load("golem_step", 3, c=>GolemStep=c));
        }

        static IEnumerator Load(string name,int n,Action<AudioClip[]> set)
        {
            List<AudioClip> l=new List<AudioClip>();
            // With n = 0 the loop runs once with i = 0 for the plain name; otherwise it runs from
            // 1 to n.
            for (int i = n==0?0:1; i <= n; i++)
            {
                string p=Path.Combine(CuprumUnlock.Dir,n==0?name+".ogg":name+i+".ogg");
                // Missing files and failed requests are skipped, so the array may be shorter than
                // n, or empty.
                if (File.Exists(p))
                    using (UnityWebRequest r=UnityWebRequestMultimedia.GetAudioClip("file://"+p,AudioType.OGGVORBIS))
                    {
                        yield return r.SendWebRequest();
                        if (r.result==UnityWebRequest.Result.Success) l.Add(HnrClip.Named(r));
                    }
            }
            set(l.ToArray());
        }

        /// <summary>One clip with a little variety, at a place.</summary>
        internal static void Play(AudioClip[] set,Vector3 at,float vol=1f,float pitch=1f)
        {
            // An empty set, as before loading finishes or when no file was found, plays nothing.
            if (set==null||set.Length==0) return;
            // Pitch is jittered by ±6%, so a pitch of 1 lands between 0.94 and 1.06.
            AudioManager.PlaySound(set[UnityEngine.Random.Range(0,set.Length)],at,vol,
                pitch*UnityEngine.Random.Range(0.94f,1.06f),1f,false,1f,null,"");
        }

        /// <summary>The forge at a shop: the anvil beside it.</summary>
        internal static CuprumForge Make(TestificateShop shop)
        {
            // The component sits on the shop's own object, so transform below is the shop's and
            // all local offsets are in shop space.
            CuprumForge cuprumForge=shop.gameObject.AddComponent<CuprumForge>();
            cuprumForge.shop=shop;
            cuprumForge.BuildAnvil();
            return cuprumForge;
        }

        void BuildAnvil()
        {
            Transform transform=new GameObject("Anvil").transform;
            transform.SetParent(base.transform,false);
            transform.localPosition=AnvilAt*C;
            transform.localRotation=Quaternion.Euler(0f,AnvilYaw,0f);
            anvil=transform;
            MCData.Load();
            // If the anvil definition is missing, only the visible model is skipped; the collider
            // is still added and the forge still works.
            if (MCData.AllBlocks.TryGetValue("anvil",out MCBlockDef mCBlockDef))
            {
                GameObject gameObject=new GameObject("Anvil_Block");
                gameObject.transform.SetParent(transform,false);
                gameObject.transform.localPosition=new Vector3(-0.5f,0f,-0.5f)*C;
                gameObject.transform.localScale=Vector3.one*C;
                Mesh mesh=MCWorld.MeshFor(mCBlockDef,mCBlockDef.states!=null&&mCBlockDef.states.Length!=0?mCBlockDef.states[0].key:"",0);
                gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;
                gameObject.AddComponent<MeshRenderer>().sharedMaterial=MCItems.WorldMat;
                // Lighting is sampled half a block above the anvil's origin.
                BazaarLight.Tint(gameObject.GetComponent<Renderer>(),
                    transform.position+Vector3.up*0.5f*C);
                Plugin.Log.LogInfo(string.Format("[cuprum] the anvil: {0} vertices",
                    mesh.vertexCount));
            }
            else Plugin.Log.LogWarning("[cuprum] no anvil among Minecraft's blocks");
            // a solid: nothing walks through the anvil
            BoxCollider boxCollider=transform.gameObject.AddComponent<BoxCollider>();
            // The collider is 0.75 wide and one block tall and deep, raised by half its height so
            // its bottom rests at the anvil's origin.
            boxCollider.center=new Vector3(0f,0.5f,0f)*C;
            boxCollider.size=new Vector3(0.75f,1f,1f)*C;
        }

        Vector3 AnvilTop
        {
            get
            {
                // The anvil's top face in world space; the block, the golem and every blow are
                // placed relative to it.
                return anvil.TransformPoint(new Vector3(0f,1f,0f)*C);
            }
        }

        /// <summary>
        /// TESTIFICATE has been given the paper: it goes up in smoke and the forging begins.
        /// </summary>
        internal void Given(Item_Object paper)
        {
            Testificate testificate=shop!=null?shop.trader:null;
            // Any one of these stops the hand-over without consuming the paper.
            if (Busy||testificate==null||testificate.Dying||golem!=null||paper==null) return;
            Busy=true;
            // The position is read before the object is destroyed, because the smoke goes there.
            Vector3 position=paper.transform.position;
            // Errors while removing the paper are swallowed so the forging still starts.
            try
            {
                Item itemData=paper.itemData;
                UnityEngine.Object.Destroy(paper.gameObject);
                if (itemData!=null) itemData.Destroy(true);
            }
            catch { }
            TestificateShop.Smoke(position);
            Plugin.Log.LogInfo("[cuprum] the paper given to TESTIFICATE");
            run=StartCoroutine(Forge(testificate));
        }

        IEnumerator Forge(Testificate t)
        {
            // Forge hands back scripted and follow only when it reaches its end.
            t.scripted=true;
            t.follow=()=>Eye(ENT_Player.playerObject);
            yield return new WaitForSeconds(0.25f);
            TestificateArt.Play(TestificateArt.Yes,t.HeadPos,1f);
            yield return t.NodOnce();
            // he goes to the anvil's side that faces the counter
            Vector3 spot=AnvilAt+(new Vector3(0f,0f,0.6f)-AnvilAt).normalized*0.95f;
            // the follow turns toward the anvil across his way, not at a corner
            float focus=0f;
            // focus blends the gaze from the player's eyes at 0 to the anvil top at 1; the lambda
            // reads focus on every call, so the walk callback's changes show at once.
            t.follow=()=>Vector3.Lerp(Eye(ENT_Player.playerObject),AnvilTop,focus);
            yield return t.WalkTo(spot*C,1.4375f,l=>
            {
                // Smoothstep on the callback value: up to 0.4 the gaze stays on the player, from
                // 0.9 it rests on the anvil, and at 0.65 it is halfway (w = 0.5 gives focus 0.5).
                float w=Mathf.Clamp01((l-0.4f)/0.5f);
                focus=w*w*(3f-2f*w);
            });
            // Set to 1 in case the walk ends before the callback reaches 0.9.
            focus=1f;
            yield return t.TurnTo(AnvilAt*C);
            t.LookAt(AnvilTop);
            MakeBlock();
            // The block grows from 40% to full size over about 0.18 seconds.
            float grow=0f;
            while (grow<1f)
            {
                if (block!=null) block.transform.localScale=Vector3.one*Mathf.Lerp(0.4f,1f,grow);
                yield return null;
                grow+=Time.deltaTime/0.18f;
            }
            MCWorld.PlaySound("copper_block",AnvilTop,true,1f);
            yield return new WaitForSeconds(0.35f);
            // The golem is made only after the block, and starts at Grow(0).
            golem=CuprumGolem.Make(anvil,AnvilTop,this);
            golem.Face(t.transform.position);
            golem.Grow(0f);
            AudioClip[] audioClips=Enchants.Cast;
            if (audioClips.Length != 0)
                AudioManager.PlaySound(audioClips[UnityEngine.Random.Range(0,audioClips.Length)],
                    AnvilTop,0.8f,0.8f,1f,false,1f,null,"");
            yield return new WaitForSeconds(0.4f);
            MakeOrb();
            // each blow: the spark swings out from a point on the golem's side and comes back down on it
            for (int i=1;i<=Blows;i++)
            {
                float up=0.14f, down=0.07f;
                // Steps of 137.5 degrees, with ±25 of jitter, spread consecutive blows around the
                // golem: blows 1, 2 and 3 centre on 137.5, 275 and 52.5 degrees.
                float angle=(i*137.5f+UnityEngine.Random.Range(-25f,25f))*Mathf.Deg2Rad;
                Vector3 dir=new Vector3(Mathf.Sin(angle),0f,Mathf.Cos(angle));
                float height=UnityEngine.Random.Range(0.12f,0.95f)*golem.Height;
                // The hit lies just outside whichever is wider, the golem along dir or half the
                // block (0.3875), plus 0.05, so the spark lands on a surface rather than inside
                // it.
                float reach=Mathf.Max(golem.Radius(dir),BlockSize*C*0.5f)+0.04f*C;
                Vector3 hit=AnvilTop+Vector3.up*height+dir*reach;
                // The swing's apex is 0.75 out and up from the hit point.
                Vector3 top=hit+(dir*0.45f+Vector3.up*UnityEngine.Random.Range(0.1f,0.5f)).normalized*0.75f;
                float a=0f;
                // The rise takes 0.14 s eased out (1-(1-a)²) and the fall 0.07 s eased in (a²), so
                // the spark slows at the top and speeds into the hit.
                while (a<1f)
                {
                    Orb(Vector3.Lerp(hit,top,1f-(1f-a)*(1f-a)));
                    t.LookAt(orb!=null?orb.transform.position:AnvilTop);
                    yield return null;
                    a+=Time.deltaTime/up;
                }
                a=0f;
                while (a<1f)
                {
                    Orb(Vector3.Lerp(top,hit,a*a));
                    t.LookAt(orb!=null?orb.transform.position:AnvilTop);
                    yield return null;
                    a+=Time.deltaTime/down;
                }
                // The loops end before drawing a = 1, so the spark is placed exactly on the hit
                // here.
                Orb(hit);
                // Progress runs from 1/26 to 26/26.
                Blow(i/(float)Blows,hit);
                t.Strike();
            }
            if (orb!=null)
            {
                Burst(orb.transform.position,14);
                UnityEngine.Object.Destroy(orb);
            }
            if (block!=null) UnityEngine.Object.Destroy(block);
            golem.Grow(1f);
            Play(GolemSpawn,golem.transform.position,1f,1f);
            // TESTIFICATE looks at the golem, then back at the player, and nods
            t.LookAt(golem.transform.position+Vector3.up*0.6f*C);
            yield return new WaitForSeconds(0.6f);
            t.follow=()=>Eye(ENT_Player.playerObject);
            float look=0f;
            // For 1.4 seconds he turns step by step toward the player's eyes, given in shop-local
            // coordinates.
            while (look<1.4f)
            {
                t.FaceStep(transform.InverseTransformPoint(Eye(ENT_Player.playerObject)));
                yield return null;
                look+=Time.deltaTime;
            }
            TestificateArt.Play(TestificateArt.Yes,t.HeadPos,1f);
            // The nod runs on the trader itself; the loop below checks Nodding from the next frame
            // on and stops early if he is gone or dying.
            t.StartCoroutine(t.NodOnce());
            yield return null;
            while (t!=null&&!t.Dying&&t.Nodding)
            {
                t.FaceStep(transform.InverseTransformPoint(Eye(ENT_Player.playerObject)));
                yield return null;
            }
            // halfway back, the golem is put on the counter
            bool moved=false;
            // When the callback value first reaches 0.5 the golem moves onto the counter, turned
            // 135 degrees from the shop's facing; moved keeps this to once.
            yield return t.WalkTo(new Vector3(0f,0f,0.6f)*C,1.4375f,l=>
            {
                if (!moved && l>=0.5f)
                {
                    moved=true;
                    golem.Teleport(transform.TransformPoint(CounterSpot*C),
                        transform.rotation*Quaternion.Euler(0f,CounterYaw,0f));
                }
            });
            // Covers a walk that ends without the callback reaching 0.5.
            if (!moved)
                golem.Teleport(transform.TransformPoint(CounterSpot*C),
                    transform.rotation*Quaternion.Euler(0f,CounterYaw,0f));
            yield return t.TurnTo(new Vector3(0f,0f,-5f)*C);
            t.follow=null;
            t.scripted=false;
            // Busy stays true here, so the waiting golem keeps every forge taken until Done is
            // called.
            golem.asleep=true;
            run=null;
            Plugin.Log.LogInfo("[cuprum] forged: the golem waits on the counter");
        }

        /// <summary>TESTIFICATE's gaze: the player's eyes, else the player, else the origin.</summary>
        static Vector3 Eye(ENT_Player pl)
        {
            return pl!=null&&pl.cam!=null?pl.cam.transform.position:(pl!=null?pl.transform.position:Vector3.zero);
        }

        // the copper block on the anvil, with each pixel's own turn to wear away
        void MakeBlock()
        {
            // Without the texture no block is made; Blow then skips the wear and the debris, while
            // the golem still grows.
            Texture2D source=MinerPickaxe.Load(Path.Combine(CuprumUnlock.Dir,"copper_block.png"));
            if (source==null) return;
            blockTex=new Texture2D(source.width,source.height,TextureFormat.RGBA32,false);
            blockTex.filterMode=FilterMode.Point;
            blockTex.wrapMode=TextureWrapMode.Clamp;
            blockPx=source.GetPixels32();
            blockTex.SetPixels32(blockPx);
            blockTex.Apply(false);
            blockTurn=new float[blockPx.Length];
            // The fixed seed 5 gives the same wear pattern on every forging.
            System.Random turns=new System.Random(5);
            for (int i=0;i<blockTurn.Length;i++) blockTurn[i]=(float)turns.NextDouble();
            block=new GameObject("Copper_Block");
            block.transform.SetParent(anvil,false);
            block.transform.localPosition=new Vector3(0f,1f,0f)*C;
            Mesh mesh=new Mesh{name="hnr_copper_block"};
            List<Vector3> v=new List<Vector3>();
            List<Vector2> uv=new List<Vector2>();
            List<int> tris=new List<int>();
            // Adds one quad o, o+a, o+a+b, o+b with the whole texture on it; the two triangles'
            // winding decides which side is visible.
            void Face(Vector3 o,Vector3 a,Vector3 b)
            {
                int n=v.Count;
                v.Add(o);
                v.Add(o+a);
                v.Add(o+a+b);
                v.Add(o+b);
                uv.Add(new Vector2(0f,0f));
                uv.Add(new Vector2(1f,0f));
                uv.Add(new Vector2(1f,1f));
                uv.Add(new Vector2(0f,1f));
                tris.AddRange(new[]{n,n+2,n+1,n,n+3,n+2});
            }
            // Each face gets its own four vertices, so RecalculateNormals gives flat, hard-edged
            // faces; the cube is centred on x and z and rises from y = 0.
            float size=BlockSize*C, half=size*0.5f;
            // Two sides along x, two along z, then top and bottom.
            Face(new Vector3(-half,0f,-half),new Vector3(2f*half,0f,0f),new Vector3(0f,size,0f));
            Face(new Vector3(half,0f,half),new Vector3(-2f*half,0f,0f),new Vector3(0f,size,0f));
            Face(new Vector3(-half,0f,half),new Vector3(0f,0f,-2f*half),new Vector3(0f,size,0f));
            Face(new Vector3(half,0f,-half),new Vector3(0f,0f,2f*half),new Vector3(0f,size,0f));
            Face(new Vector3(-half,size,-half),new Vector3(2f*half,0f,0f),new Vector3(0f,0f,2f*half));
            Face(new Vector3(-half,0f,half),new Vector3(2f*half,0f,0f),new Vector3(0f,0f,-2f*half));
            mesh.SetVertices(v);
            mesh.SetUVs(0,uv);
            mesh.SetTriangles(tris,0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            block.AddComponent<MeshFilter>().sharedMesh=mesh;
            block.AddComponent<MeshRenderer>().sharedMaterial=MCItems.TexturedMat(blockTex,false);
            BazaarLight.Tint(block.GetComponent<Renderer>(),block.transform.position);
        }

        void MakeOrb()
        {
            orb=new GameObject("Forge_Spark");
            // The world position is kept; Orb sets the position in world space anyway.
            orb.transform.SetParent(base.transform,true);
            SpriteRenderer sr=orb.AddComponent<SpriteRenderer>();
            sr.sprite=AidingRunes.EndRod.Length!=0?AidingRunes.EndRod[0]:null;
            sr.color=new Color(0.8f,1f,1f);
            // Sized to 0.35 × C = 0.4375 units wide whatever the sprite's pixel size; the 0.01
            // floor avoids dividing by zero.
            orb.transform.localScale=Vector3.one*0.35f*C/Mathf.Max(0.01f,sr.sprite!=null?sr.sprite.bounds.size.x:1f);
        }

        // the spark at a point: facing the camera, flickering and trailing
        void Orb(Vector3 at)
        {
            if (orb==null) return;
            orb.transform.position=at;
            Camera cam=Camera.main;
            // Copying the camera's rotation turns the sprite to face the view.
            if (cam!=null) orb.transform.rotation=cam.transform.rotation;
            SpriteRenderer sr=orb.GetComponent<SpriteRenderer>();
            if (sr!=null&&AidingRunes.EndRod.Length!=0)
                sr.sprite=AidingRunes.EndRod[(int)(Time.time*18f)%AidingRunes.EndRod.Length];
            // About 60% of frames leave a small trailing particle.
            if (AidingRunes.EndRod.Length!=0&&UnityEngine.Random.value<0.6f)
                MCParticles.Sprite(AidingRunes.EndRod,at+UnityEngine.Random.insideUnitSphere*0.05f*C,
                    UnityEngine.Random.insideUnitSphere*0.01f*C,0f,0.9f,
                    UnityEngine.Random.Range(6,12),0.03f,new Color(0.85f,1f,1f));
        }

        void Blow(float progress,Vector3 at)
        {
            // Pitch rises with progress, from about 0.91 on the first blow to 1.15 on the last.
            Play(Hammer,at,0.85f,0.9f+progress*0.25f);
            // the block wears away as the golem grows
            if (blockTex!=null)
            {
                // Each pixel whose threshold is below progress turns transparent; progress only
                // grows, so cleared pixels stay cleared, about half are gone at blow 13, and at
                // progress 1 every threshold is passed.
                for (int i=0;i<blockPx.Length;i++) if (blockTurn[i]<progress) blockPx[i].a=0;
                blockTex.SetPixels32(blockPx);
                blockTex.Apply(false);
            }
            golem?.Grow(progress);
            Burst(at,6);
            Texture2D tex=blockTex;
            // Five debris pieces cut from the block's texture fly off with each blow.
            if (tex!=null)
                for (int i=0;i<5;i++)
                    MCParticles.Sprite(MCParticles.One(MCParticles.Piece(tex)),
                        at+UnityEngine.Random.insideUnitSphere*0.15f*C,
                        (UnityEngine.Random.insideUnitSphere*0.06f+Vector3.up*0.05f)*C,-0.03f,0.95f,
                        UnityEngine.Random.Range(10,18),0.05f,Color.white);
        }

        static void Burst(Vector3 at,int n)
        {
            // Without spark sprites no burst is shown.
            if (FlintSteel.Sparks==null||FlintSteel.Sparks.Length==0) return;
            for (int i = 0; i < n; i++)
                MCParticles.Sprite(FlintSteel.Sparks,at,
                    (UnityEngine.Random.insideUnitSphere*0.1f+Vector3.up*0.04f)*C,-0.02f,0.9f,
                    UnityEngine.Random.Range(6,12),0.04f,new Color(0.7f,1f,1f));
        }

        /// <summary>
        /// Ends the scene early: spark and block are removed, and the golem vanishes unless it
        /// already waits on the counter.
        /// </summary>
        internal void Abort()
        {
            if (run != null) StopCoroutine(run);
            run=null;
            if (orb!=null) UnityEngine.Object.Destroy(orb);
            if (block!=null)
            {
                TestificateShop.Smoke(block.transform.position);
                UnityEngine.Object.Destroy(block);
            }
            // A finished golem is kept, and Busy and golem are left as they are.
            if (golem!=null && golem.asleep)
            {
                Plugin.Log.LogInfo("[cuprum] TESTIFICATE gone; the golem made already waits");
                return;
            }
            if (golem!=null) golem.Vanish(false);
            golem=null;
            Busy=false;
            Plugin.Log.LogInfo("[cuprum] the forging ended (TESTIFICATE gone)");
        }

        /// <summary>TESTIFICATE reaches over the counter only while the golem is not on it.</summary>
        internal void CounterTaken(bool golemThere)
        {
            // The casts make the comparison use Unity's own null check, which also treats
            // destroyed objects as null.
            if ((UnityEngine.Object)shop!=null)
            {
                Testificate trader=shop.trader;
                // Reach gets the opposite of golemThere, so he reaches only while the counter is
                // free.
                if ((UnityEngine.Object)trader!=null) trader.Reach(!golemThere);
            }
        }

        /// <summary>
        /// Frees every forge for a new paper and grants the achievement.
        /// </summary>
        internal void Done()
        {
            golem=null;
            Busy=false;
            Achievements.Grant("oxide_friend",false,0f,false);
        }

        void OnDestroy()
        {
            // Busy is cleared only if this forge was running or held a golem, so destroying an
            // idle forge leaves another forge's Busy untouched.
            if (run!=null||golem!=null)
                Busy=false;
        }
    }
}
