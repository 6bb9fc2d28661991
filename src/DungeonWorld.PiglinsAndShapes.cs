/*
 * Drives several mob behaviours and resolves the shapes of non-cube blocks. Piglins that are not
 * angry walk to loose gold they can see, pick it up and hold it for a countdown, and a gold ingot
 * is traded for a weighted random item thrown toward the player. Breaking gold or a chest angers
 * nearby piglins, which drops whatever they are admiring. Creepers swell and explode near their
 * target, and crossbow users charge, wait and shoot while keeping their distance. Block shapes
 * come from the cell's id and "k=v,k=v" state string, cached per (id,state) and per cell, and feed
 * the collision, floor, solid-point, ray and outline-mesh queries at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using DG.Tweening;
using HarmonyLib;
using Newtonsoft.Json;
using HerobrineNotRemoved;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using UnityEngine.ResourceManagement.AsyncOperations;
using static HerobrineNotRemoved.MCItems;
using static HerobrineNotRemoved.MinerInv;

namespace HerobrineNotRemoved
{
	public partial class DungeonWorld : MonoBehaviour
	{
		/// <summary>
		/// Speed is a quarter of SpeedOf, and the input is scaled down only when its length exceeds
		/// 1: (-0.75,0) keeps mag 1, so fs is -0.75*spd. If the step would leave no standable cell
		/// at the feet or just below, the input is replaced by a plain forward walk so the mob does
		/// not back off a ledge.
		/// </summary>
		void Strafe(Mob m,float forward,float right)
		{
			float spd=SpeedOf(m)*0.25f,mag=Mathf.Max(1f,Mathf.Sqrt(forward*forward+right*right));
			float fs=forward*spd/mag,rs=right*spd/mag;
			float yaw=m.yaw*Mathf.Deg2Rad;
			// sid is fwd turned a quarter turn in the horizontal plane, giving the sideways axis
			// for right.
			Vector3 fwd=new(Mathf.Sin(yaw),0,Mathf.Cos(yaw)),sid=new(fwd.z,0,-fwd.x);
			Vector3 step=fwd*fs+sid*rs;
			Vector3Int foot=Vector3Int.FloorToInt(m.p+step+Vector3.up*0.1f);
			if(step.sqrMagnitude>1e-8f&&!Standable(m,foot)&&!Standable(m,foot+Vector3Int.down)){forward=1f;right=0f;}
			// Any path and wanted point are dropped so the zza/xxa inputs alone drive the
			// movement.
			StopPath(m);
			m.wanted=null;m.wantedSpeed=0.25f;
			m.speed=spd;m.zza=forward;m.xxa=right;m.strafing=true;
		}
		/// <summary>
		/// An angry zombified piglin gets +0.05 before speedMul is applied.
		/// </summary>
		static float SpeedOf(Mob m)=>(m.type.speed+(m.type.kind==MobKind.ZombifiedPiglin&&m.anger>0?0.05f:0f))*m.speedMul;
		/// <summary>
		/// The theme index is clamped into Themes, so an out-of-range theme reads the first or last
		/// entry; false with no mine.
		/// </summary>
		bool NetherHere()=>mine!=null&&Themes[Mathf.Clamp(mine.theme,0,Themes.Length-1)].dig==5;
		/// <summary>
		/// The new mob takes the old one's position, body yaw, island flag and velocity, and keeps
		/// a non-sword held item. Any admired item is dropped at the spot before the old mob is
		/// removed.
		/// </summary>
		void Zombify(Mob m)
		{
			Mob z=SpawnMob(TypeOf("zombified_piglin"),m.p,m.bodyYaw);
			z.held=(m.held=="golden_sword"||m.held==null)?"golden_sword":m.held;
			HoldMob(z,z.body);
			z.onIsland=m.onIsland;z.v=m.v;
			MobSound(z,Snd("piglin_converted",2));
			if(m.admiring!=null){PopAt(m.admiring,m.p);m.admiring=null;}
			RemoveMob(m);
			if(!z.onIsland)mineDirty=true;
		}
		/// <summary>
		/// Within 3 blocks (d2&lt;9), or once swelling has begun, it stops and swells; swelling
		/// runs backward while the target is beyond 7 blocks (d2&gt;49) or out of sight. Otherwise
		/// it paths toward the target.
		/// </summary>
		void CreeperAttack(Mob m)
		{
			m.aggressive=true;
			Vector3 tp=TargetPos(m);
			float d2=(tp-m.p).sqrMagnitude;
			if(m.swellDir>0||d2<9f){StopPath(m);m.swellDir=(d2>49f||!Sees(m,TargetEye(m)))?-1:1;Look(m,TargetEye(m));}
			else{Look(m,TargetEye(m));MoveTo(m,tp,1f,4+MR(7));}
			CreeperSwell(m);
		}
		void CreeperSwell(Mob m)
		{
			// The fuse sound plays only on the first tick of rising from zero.
			if(m.swellDir>0&&m.swell==0)MobSoundClip(m,"fuse",1f,0.5f);
			m.swell=Mathf.Max(0,m.swell+m.swellDir);
			// The explosion position is captured before RemoveMob.
			if(m.swell>=30)
			{
				m.swell=30;
				Vector3 at=m.p;
				m.dead=true;m.hp=0;RemoveMob(m);
				Explode(at,3f,m);
			}
		}
		void ThinkPiglin(Mob m)
		{
			// While admiring, the mob stands still and only counts down admireTicks, which TakeUp
			// set to 119.
			if(m.admiring!=null)
			{
				StopPath(m);
				if(--m.admireTicks<=0)FinishAdmiring(m);
				return;
			}
			// Loved gold lying loose within 8 blocks in sight draws a piglin that is not angry or just
			// struck away from all else; it takes it up on reaching it.
			if(m.wantsItem!=null&&(!loose.Contains(m.wantsItem)||m.wantsItem.fly>=0||m.wantsItem.held))m.wantsItem=null;
			if(m.wantsItem==null&&m.anger<=0&&m.admireOff<=0)foreach(var l in loose)
				if(l.fly<0&&!l.held&&Loved(IdOf(l.item))&&(l.p-m.p).sqrMagnitude<64f&&Sees(m,l.p+Vector3.up*0.25f)){m.wantsItem=l;Drop(m);break;}
			if(m.wantsItem!=null)
			{
				// Pickup happens within about 1.22 blocks (sqrt 1.5); with no path found, wanted
				// points straight at the item.
				if((m.wantsItem.p-m.p).sqrMagnitude<1.5f)TakeUp(m,m.wantsItem);else{MoveTo(m,m.wantsItem.p,1f);if(m.path==null)m.wanted=m.wantsItem.p;}
				return;
			}
			if(m.anger<=0&&m.huntsPlayer&&WearsGold())Drop(m);
			// One tick in ten without a target, a wither skeleton seen within 16 blocks becomes
			// the foe before the player is considered.
			if(!HasTarget(m)&&MR(10)==0)
			{
				Mob wither=NearestSeen(m,MobKind.WitherSkeleton,16f);
				if(wither!=null){m.foe=wither;return;}
				if((m.anger>0||!WearsGold())&&Notices(m))m.huntsPlayer=true;
			}
		}
		/// <summary>
		/// Matches the listed ids plus any id beginning with "golden_", compared ordinally.
		/// </summary>
		static bool Loved(string id)=>id!=null&&(id=="gold_ingot"||id=="gold_block"||id=="raw_gold"||
			id=="gold_ore"||id=="deepslate_gold_ore"||id=="nether_gold_ore"||id=="gilded_blackstone"||id.StartsWith("golden_",StringComparison.Ordinal));
		void TakeUp(Mob m,Loose l)
		{
			Item ingot=l.item;
			string id=IdOf(ingot);int n=MCItems.Count(ingot);
			// From a stack only one item is split off and the rest stays on the ground; a single
			// item's loose object is destroyed and unlisted.
			Item one=n<=1?ingot:MinerInv.Split(ingot,1);
			if(n<=1){if(l.t!=null)Destroy(l.t.gameObject);loose.Remove(l);}
			m.wantsItem=null;
			m.admiring=one;m.admireTicks=119;
			StopPath(m);
			MobSound(m,Snd("piglin_admire",2));
			ShowAdmired(m,id);
		}
		// The admired item is shown in the left hand; nothing is shown once it is gone.
		void ShowAdmired(Mob m,string id)
		{
			// Any earlier "Admired" child is removed first, so calling this after admiring is
			// cleared removes the shown item. The held pose's x is mirrored to fit the left arm.
			if(m.body==null||!m.body.parts.TryGetValue("left_arm",out var arm))return;
			Texture2D icon=m.admiring!=null?MinerItems.Icon(m.admiring):null;
			Mesh mesh=icon!=null?ItemMesh(icon):null;
			Transform old=arm.Item1.Find("Admired");
			if(old!=null)Destroy(old.gameObject);
			if(mesh==null)return;
			var pose=HeldPose(3);
			GameObject go=new GameObject("Admired"){layer=layer};
			go.transform.SetParent(arm.Item1,false);
			go.transform.localPosition=new Vector3(-pose.Item1.x,pose.Item1.y,pose.Item1.z);
			go.transform.localRotation=pose.Item2;
			go.transform.localScale=pose.Item3;
			go.AddComponent<MeshFilter>().sharedMesh=mesh;
			Renderer r=go.AddComponent<MeshRenderer>();
			r.sharedMaterial=Mat(icon);
			r.shadowCastingMode=ShadowCastingMode.Off;
		}
		// The ingot sits in the free hand for the 119 ticks, then trades for
		// whatever the roll said.
		void FinishAdmiring(Mob m)
		{
			Item ingot=m.admiring;m.admiring=null;
			ShowAdmired(m,null);
			if(ingot==null)return;
			// Only a gold ingot is traded; any other loved item is discarded with nothing given
			// back.
			bool trades=IdOf(ingot)=="gold_ingot";
			try{MinerInv.Discard(ingot);}catch{}
			if(!trades)return;
			Item got=Barter();if(got==null)return;
			// The barter is thrown to the player when within 16 blocks (256) and not dying,
			// otherwise 2 blocks ahead of the body's facing.
			Vector3 at=(dying||!((pos-m.p).sqrMagnitude<256f))
				?m.p+new Vector3(Mathf.Sin(m.bodyYaw*Mathf.Deg2Rad),0,Mathf.Cos(m.bodyYaw*Mathf.Deg2Rad))*2f
				:pos;
			Throw(got,m.Eye-Vector3.up*0.3f,at);
			MobSound(m,Snd("piglin_celebrate",4));
		}
		static Item Barter()
		{
			// Unregistered ids are left out of the weighted roll.
			List<(string id,int weight,int min,int max)> open=new();int total=0;
			// Example: weights 5,3,2 give total 10; roll 6 leaves 1 after the first entry and -2
			// after the second, so the second is chosen. The count range is min to max inclusive.
			foreach(var e in BarterTable)if(MCData.Def(e.id)!=null){open.Add(e);total+=e.weight;}
			if(total==0)return null;
			int roll=Random.Range(0,total);
			foreach(var e in open){if((roll-=e.weight)<0)return MCItems.Create(e.id,Random.Range(e.min,e.max+1));}
			return null;
		}
		void CrossbowAttack(Mob m)
		{
			m.aggressive=true;
			Vector3 tp=TargetPos(m);float d2=(tp-m.p).sqrMagnitude;bool sees=Sees(m,TargetEye(m));
			// seeTime counts consecutive ticks in sight (positive) or out of sight (negative),
			// restarting at zero when this changes.
			if(sees!=(m.seeTime>0))m.seeTime=0;
			m.seeTime+=sees?1:-1;
			Look(m,TargetEye(m));
			// It approaches while beyond 8 blocks or seen for fewer than 5 ticks; inside 4 blocks
			// it faces the target and backs away.
			if(d2>64f||m.seeTime<5)MoveTo(m,tp,1f,10);
			else
			{
				StopPath(m);
				if(d2<16f)
				{
					m.yaw=Mathf.Atan2(tp.x-m.p.x,tp.z-m.p.z)*Mathf.Rad2Deg;
					Strafe(m,-0.75f,0);
				}
			}
			if(!m.charged)
			{
				// chargeTicks of -1 means idle; loading starts only while the target is seen and
				// takes 25 ticks.
				if(sees&&m.chargeTicks<0){m.chargeTicks=0;MobSoundClip(m,"crossbow_loading_start",0.5f,1f);}
				if(m.chargeTicks>=0&&++m.chargeTicks>=25)
				{
					m.chargeTicks=-1;m.charged=true;m.loadedWait=20+MR(20);
					MobSoundClip(m,"crossbow_loading_end",1f,1f);
				}
			}
			else if(sees&&--m.loadedWait<=0)
			{
				m.charged=false;
				ShootArrow(m,1f,1.6f);
				MobSoundClip(m,"crossbow_shoot"+(1+MR(3)));
			}
			// The held sprite follows the stage: standby when idle, pulling_0 below 10 ticks,
			// pulling_1 below 20, pulling_2 after, and arrow when charged.
			m.held=m.charged?"crossbow_arrow":
				(m.chargeTicks<0?"crossbow_standby":(m.chargeTicks<20?(m.chargeTicks<10?"crossbow_pulling_0":"crossbow_pulling_1"):"crossbow_pulling_2"));
			if(m.body!=null&&m.body.heldTex!=MobTex(m.held))HoldMob(m,m.body);
		}
		// Piglins within 16 blocks that can see the player turn on them; one that is
		// admiring an ingot finishes at once.
		internal void AngerPiglins(Vector3 at)
		{
			foreach(var m in mobs)
				if(m.Alive&&m.type.kind==MobKind.Piglin&&(m.p-at).sqrMagnitude<256f&&SeesPlayer(m))
				{
					// Positive anger stops ThinkPiglin from seeking gold and makes it hunt
					// regardless of worn gold; foe is cleared so the player becomes the target.
					m.anger=600;m.huntsPlayer=true;m.foe=null;
					if(m.admiring!=null)FinishAdmiring(m);
				}
		}
		static bool Guarded(string id)=>id!=null&&(Loved(id)||id=="chest");
		/// <summary>
		/// Anger is centred on the middle of the broken cell.
		/// </summary>
		void NoteBroken(Vector3Int c,string id){if(Guarded(id))AngerPiglins(c+Vector3.one*0.5f);}

		// --- Block shapes -----------------------------------------------------
		// Boxes are given in pixels; z is flipped and the box re-ordered back to min<max.
		static bool Shaped(string id)=>ShapeKind(id)!="";
		/// <summary>
		/// Example: Pix(0,0,6,16,16,10) spans z from 1-10/16=0.375 to 1-6/16=0.625.
		/// </summary>
		static Aabb Pix(float x0,float y0,float z0,float x1,float y1,float z1)=>new Aabb(
			new Vector3(x0/16,y0/16,1-z1/16),new Vector3(x1/16,y1/16,1-z0/16));
		static string Prop(string state,string name)
		{
			int at=PropAt(state,name,out int end);
			// Null when the state is null or lacks the property.
			return at>=0?state.Substring(at,end-at):null;
		}
		// Start/end of the value of "name" in a "k=v,k=v" state, without splitting the
		// string.
		static int PropAt(string state,string name,out int end)
		{
			end=-1;if(state==null)return -1;
			int n=name.Length;
			// The segment must be longer than the name and have '=' right after it, so "open" does
			// not match "opened=x". Example: in "facing=north,open=true" the second segment
			// matches, end is 22 and the value starts at 18, giving "true".
			for(int i=0;i<=state.Length;)
			{
				int j=state.IndexOf(',',i);if(j<0)j=state.Length;
				if(j-i>n&&state[i+n]=='='&&string.CompareOrdinal(state,i,name,0,n)==0){end=j;return i+n+1;}
				i=j+1;
			}
			return -1;
		}
		static bool PropIs(string state,string name,string value)
		{
			int at=PropAt(state,name,out int end);
			// The value must match in length as well as content.
			return at>=0&&end-at==value.Length&&string.CompareOrdinal(state,at,value,0,value.Length)==0;
		}
		/// <summary>
		/// Cells whose id has no shape kind, and double slabs, count as whole cubes.
		/// </summary>
		static bool Full(Cell cl)=>!Shaped(cl.id)||
			(IsSlab(cl.id)&&PropIs(cl.state,"type","double"));
		bool FullAt(Vector3Int c)=>cells.TryGetValue(c,out var cl)&&Full(cl);
		// Blockstate boxes are [minx,miny,minz,maxx,maxy,maxz], z flipped as in Pix.
		static Aabb[] ModelBoxes(string id,string state)
		{
			// Unknown ids or states without at least six floats fall back to a whole cube; each
			// six floats form one box and any remainder is ignored.
			if(!MCData.AllBlocks.TryGetValue(id,out MCBlockDef def))return FullBox;
			float[] raw=MCData.StateByKey(def,state)?.boxes;
			if(raw==null||raw.Length<6)return FullBox;
			Aabb[] boxes=new Aabb[raw.Length/6];
			for(int i=0;i<boxes.Length;i++)
			{
				int j=i*6;
				boxes[i]=new Aabb(new Vector3(raw[j],raw[j+1],1-raw[j+5]),new Vector3(raw[j+3],raw[j+4],1-raw[j+2]));
			}
			return boxes;
		}
		// The boxes are cached on the cell until its id or state changes.
		static Aabb[] OutlineOf(Cell cl)
		{
			// Ids and states are compared by reference, so a new but equal string recomputes the
			// boxes.
			if(cl.boxes!=null&&ReferenceEquals(cl.boxesId,cl.id)&&ReferenceEquals(cl.boxesState,cl.state))return cl.boxes;
			Aabb[] boxes=OutlineOfState(cl);
			cl.boxes=boxes;cl.boxesId=cl.id;cl.boxesState=cl.state;
			return boxes;
		}
		static Aabb[] OutlineOfState(Cell cl)
		{
			if(Full(cl))return FullBox;
			var key=(cl.id,cl.state);
			// Results are shared across cells through outlineShapes, keyed by (id,state).
			if(outlineShapes.TryGetValue(key,out var cached))return cached;
			string facing=Prop(cl.state,"facing");
			Aabb[] r;
			switch(KindOr(cl.id))
			{
				// Outline fences and walls are one block high; CollisionOf uses 24-pixel heights
				// for the same shapes.
				case "fence":r=Cross(cl.state,2,2,16,0,16);break;
				case "wall":r=WallBoxes(cl.state,16,14);break;
				case "fence_gate":
					r=new[]{AlongX(facing)?Pix(0,0,6,16,16,10):Pix(6,0,0,10,16,16)};break;
				case "sign":r=new[]{Pix(4,0,4,12,16,12)};break;
				case "plant":r=PlantOutline(cl.id,cl.state);break;
				case "wall_sign":
					Aabb edge;
					// The thin plate sits against the side opposite its facing; north or any
					// unknown facing uses the default.
					switch(facing){
						case "south":edge=Pix(0,4.5f,0,16,12.5f,2);break;
						case "east":edge=Pix(0,4.5f,0,2,12.5f,16);break;
						case "west":edge=Pix(14,4.5f,0,16,12.5f,16);break;
						default:edge=Pix(0,4.5f,14,16,12.5f,16);break;}
					r=new[]{edge};break;
				case "chest":r=new[]{ChestBox(cl.state)};break;
				default:r=ModelBoxes(cl.id,cl.state);break;
			}
			outlineShapes[key]=r;
			return r;
		}
		// Collision boxes: an open gate and any sign have none.
		static Aabb[] CollisionOf(Cell cl)
		{
			if(Full(cl))return FullBox;
			var key=(cl.id,cl.state);
			if(collisionShapes.TryGetValue(key,out var cached))return cached;
			string facing=Prop(cl.state,"facing");
			Aabb[] r;
			switch(KindOr(cl.id))
			{
				// 24 pixels makes fences and walls 1.5 blocks tall for collision.
				case "fence":r=Cross(cl.state,2,2,24,0,24);break;
				case "wall":r=WallBoxes(cl.state,24,24);break;
				case "fence_gate":
					r=Prop(cl.state,"open")=="true"?NoBox:new[]{AlongX(facing)?Pix(0,0,6,16,24,10):Pix(6,0,0,10,24,16)};break;
				case "sign":
				case "wall_sign":r=NoBox;break;
				case "plant":r=PlantCollision(cl.id);break;
				case "chest":r=new[]{ChestBox(cl.state)};break;
				default:r=ModelBoxes(cl.id,cl.state);break;
			}
			collisionShapes[key]=r;
			return r;
		}
		static bool AlongX(string facing)=>facing=="north"||facing=="south";
		// A fence: a centre post, plus an arm toward every connected side.
		static Aabb[] Cross(string state,float node,float ext,float nodeH,float extLow,float extH)
		{
			var boxes=new List<Aabb>{Pix(8-node,0,8-node,8+node,nodeH,8+node)};
			float lo=8-ext,hi=8+ext;
			if(Prop(state,"north")=="true")boxes.Add(Pix(lo,extLow,0,hi,extH,hi));
			if(Prop(state,"south")=="true")boxes.Add(Pix(lo,extLow,lo,hi,extH,16));
			if(Prop(state,"west")=="true")boxes.Add(Pix(0,extLow,lo,hi,extH,hi));
			if(Prop(state,"east")=="true")boxes.Add(Pix(lo,extLow,lo,16,extH,hi));
			return boxes.ToArray();
		}
		// Walls: a post when "up", plus a band toward each connected side.
		static Aabb[] WallBoxes(string state,float postH,float sideH)
		{
			var boxes=new List<Aabb>();
			if(Prop(state,"up")=="true")boxes.Add(Pix(4,0,4,12,postH,12));
			string n=Prop(state,"north");if(n!=null&&n!="none")boxes.Add(Pix(5,0,0,11,sideH,11));
			string s=Prop(state,"south");if(s!=null&&s!="none")boxes.Add(Pix(5,0,5,11,sideH,16));
			string w=Prop(state,"west");if(w!=null&&w!="none")boxes.Add(Pix(0,0,5,11,sideH,11));
			string e=Prop(state,"east");if(e!=null&&e!="none")boxes.Add(Pix(5,0,5,16,sideH,11));
			// A wall with no post and no connections still gets a post, so the result is never
			// empty.
			return boxes.Count>0?boxes.ToArray():new[]{Pix(4,0,4,12,postH,12)};
		}
		// A chest joined to a neighbour reaches to the block edge on that side.
		static Aabb ChestBox(string state)
		{
			var box=Pix(1,0,1,15,14,15);
			string toward=ChestPartnerSide(state);
			if(toward!=null)
			{
				Vector3Int d=Toward(toward);
				// Only x and z (a=0,2) are widened: a partner to the east gives d=(1,0,0) and
				// max.x becomes 1.
				for(int a=0;a<3;a+=2)if(d[a]>0)box.max[a]=1;else if(d[a]<0)box.min[a]=0;
			}
			return box;
		}
		/// <summary>
		/// North and unknown strings map to +z, matching the z flip in Pix.
		/// </summary>
		static Vector3Int Toward(string facing)=>facing switch{
			"south"=>new Vector3Int(0,0,-1),"east"=>Vector3Int.right,"west"=>Vector3Int.left,
			"up"=>Vector3Int.up,"down"=>Vector3Int.down,_=>new Vector3Int(0,0,1)};
		/// <summary>
		/// x is checked before z and z before y; a zero vector gives "down".
		/// </summary>
		static string FacingOfDir(Vector3Int d)=>d.x>0?"east":d.x<0?"west":d.z>0?"north":d.z<0?"south":d.y>0?"up":"down";
		static string Clockwise(string f)=>f switch{"north"=>"east","east"=>"south","south"=>"west",_=>"north"};
		static string CounterClockwise(string f)=>f switch{"north"=>"west","west"=>"south","south"=>"east",_=>"north"};
		static string Opposite(string f)=>f switch{"north"=>"south","south"=>"north","east"=>"west","west"=>"east","up"=>"down",_=>"up"};

		List<Aabb> CollidersIn(Vector3 min,Vector3 max)
		{
			boxesHere.Clear();
			// Subtracting 1e-4 keeps a max lying on a block boundary out of the next cell. y0
			// starts one cell lower so 1.5-block fence and wall boxes below still count.
			int x0=Mathf.FloorToInt(min.x),x1=Mathf.FloorToInt(max.x-1e-4f);
			int y0=Mathf.FloorToInt(min.y)-1,y1=Mathf.FloorToInt(max.y-1e-4f);
			int z0=Mathf.FloorToInt(min.z),z1=Mathf.FloorToInt(max.z-1e-4f);
			for(int x=x0;x<=x1;x++)for(int y=y0;y<=y1;y++)for(int z=z0;z<=z1;z++)
			{
				var c=new Vector3Int(x,y,z);
				if(!cells.TryGetValue(c,out var cl))continue;
				foreach(var box in CollisionOf(cl))
				{
					Vector3 bmin=box.min+(Vector3)c,bmax=box.max+(Vector3)c;
					// Overlap is strict with a small margin, so boxes only touching the query
					// volume are left out.
					if(bmax.x>min.x+1e-4f&&bmin.x<max.x-1e-4f&&bmax.y>min.y+1e-4f&&bmin.y<max.y-1e-4f&&bmax.z>min.z+1e-4f&&bmin.z<max.z-1e-4f)
						boxesHere.Add(new Aabb(bmin,bmax));
				}
			}
			// The same boxesHere list is cleared and returned by every call, so results must be
			// used before the next call.
			return boxesHere;
		}
		bool SolidAt(Vector3 p,Vector3Int except)
		{
			Vector3Int c=Vector3Int.FloorToInt(p);
			// The except cell is always treated as empty.
			if(c==except||!cells.TryGetValue(c,out var cl))return false;
			if(Full(cl))return true;
			// A partial shape only counts where the point is inside it.
			Vector3 lp=p-(Vector3)c;
			foreach(var b in OutlineOf(cl))
				if(lp.x>=b.min.x&&lp.x<=b.max.x&&lp.y>=b.min.y&&lp.y<=b.max.y&&lp.z>=b.min.z&&lp.z<=b.max.z)return true;
			return false;
		}
		// Highest top face at or below `from` over (x,z).
		float FloorBelow(float x,float z,float from)
		{
			int cx=Mathf.FloorToInt(x),cz=Mathf.FloorToInt(z);
			float lx=x-cx,lz=z-cz;
			// Scans downward from below topY to -17; the first cell with a box under (x,z) whose
			// top is not above from+0.01 returns its highest such top, else float.MinValue.
			for(int y=Mathf.Min(topY,Mathf.FloorToInt(from+0.01f));y>=-17;y--)
			{
				if(!cells.TryGetValue(new Vector3Int(cx,y,cz),out var cl))continue;
				float best=float.MinValue;
				foreach(var b in CollisionOf(cl))
					if(lx>=b.min.x&&lx<=b.max.x&&lz>=b.min.z&&lz<=b.max.z&&y+b.max.y<=from+0.01f)best=Mathf.Max(best,y+b.max.y);
				if(best>float.MinValue)return best;
			}
			return float.MinValue;
		}
		// Ray vs local-coordinate boxes; `normal` points out of the face struck.
		static bool RayBoxes(Aabb[] boxes,Vector3 o,Vector3 d,out float t,out Vector3Int normal)
		{
			t=float.MaxValue;normal=Vector3Int.zero;bool hit=false;
			foreach(var r in boxes)
			{
				// Slab method: t0 is the latest entry, t1 the earliest exit, and face is the axis
				// that set t0.
				float t0=float.MinValue,t1=float.MaxValue;int face=-1;
				bool miss=false;
				for(int a=0;a<3&&!miss;a++)
				{
					// For an axis the ray runs parallel to, the origin must already lie in that
					// slab.
					if(Mathf.Abs(d[a])<1e-7f){if(o[a]<r.min[a]||o[a]>r.max[a])miss=true;continue;}
					float lo=(r.min[a]-o[a])/d[a],hi=(r.max[a]-o[a])/d[a];
					if(lo>hi){float s=lo;lo=hi;hi=s;}
					if(lo>t0){t0=lo;face=a;}
					t1=Mathf.Min(t1,hi);
					if(t0>t1)miss=true;
				}
				// Boxes entirely behind the origin, or no closer than the best hit so far, are
				// skipped.
				if(miss||t1<0||face<0||t0>=t)continue;
				// t is clamped to 0 when the origin is inside the box. Example: origin
				// (-1,0.5,0.5), direction (1,0,0) against the unit box gives t=1 and normal
				// (-1,0,0).
				t=Mathf.Max(t0,0f);normal=Vector3Int.zero;normal[face]=d[face]>0?-1:1;hit=true;
			}
			return hit;
		}
		Mesh OutlineMesh(Cell cl)
		{
			Aabb[] boxes=OutlineOf(cl);
			// Every whole cube shares fullOutline; other meshes are cached by (id,state) and
			// rebuilt if the cached mesh was destroyed.
			if(boxes==FullBox)return fullOutline;
			var key=(cl.id,cl.state);
			if(outlineMeshes.TryGetValue(key,out var m)&&m!=null)return m;
			return outlineMeshes[key]=EdgeMesh(boxes);
		}
	}
}
