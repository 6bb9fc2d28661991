/*
 * Runs the figure's part in calling the storm and while the storm's beam holds him. CallStorm
 * lifts him to a ring point above the arena and starts the StormCall coroutine. That coroutine
 * speaks lines, grows a rift, raises the storm, waits for it to go and then hands him back to the
 * fight through ComeBack. While he is held, LorladorTick drags him along the beam or lets him
 * drift after release, and ThrowTick times the flint strike and the fireball sent at the storm's
 * eye. The pose methods all edit the same limb angles by ref, and shared timestamps (seizedAt,
 * throwAt, noticeAt, saidAt, startleAt) carry timing between the tick, the poses and the
 * coroutine.
 */
using System.Collections;
using UnityEngine;

namespace HerobrineNotRemoved
{
    public partial class Herobrine : MonoBehaviour
    {
        // On guard: he draws up to what is behind him, then comes round again
        // to his guard with one hand raised.
        private void WaryPose(ref float rArmX,ref float rArmY,ref float rArmZ,ref float lArmX,ref float lArmY,ref float lArmZ,
                              ref float rLegX,ref float lLegX,ref float bodyX)
        {
            float ws=WaryS;
            // Below WaryDraw the incoming pose is left as it is; u is the progress past that
            // point, in the same units as WaryS.
            if(ws<WaryDraw){return;}
            float u=ws-WaryDraw;
            // A slow sway of amplitude 0.035 with a period of about 4.5 s (2π/1.4). It is added to
            // the raised arm and subtracted, at 0.6 strength, from the shield arm, so the two
            // breathe against each other.
            float breathe=Mathf.Sin(Time.time*1.4f)*0.035f;
            // Each target blends from the raised guard (lowered 0) to a dropped guard (lowered 1);
            // at lowered 0.5, upX is about -0.585 plus half the breath.
            float upX=Mathf.Lerp(-0.95f+breathe,-0.22f,lowered), upY=Mathf.Lerp(-0.18f,0f,lowered);
            float upZ=Mathf.Lerp(0.06f,0.1f,lowered);
            float shieldX=Mathf.Lerp(-0.32f-breathe*0.6f,0.05f,lowered);
            float shieldY=Mathf.Lerp(0.12f,0f,lowered), shieldZ=Mathf.Lerp(-0.32f,-0.08f,lowered);
            float rx,ry,rz,lx,ly,lz;
            // For the first 0.3 units both arms ease from whatever pose came in to the drawn
            // position, right (0.42, 0, 0.32) and left (0.15, 0, -0.22).
            if(u<0.3f)
            {
                float k=Mathf.SmoothStep(0f,1f,u/0.3f);
                rx=Mathf.Lerp(rArmX,0.42f,k); ry=Mathf.Lerp(rArmY,0f,k); rz=Mathf.Lerp(rArmZ,0.32f,k);
                lx=Mathf.Lerp(lArmX,0.15f,k); ly=Mathf.Lerp(lArmY,0f,k); lz=Mathf.Lerp(lArmZ,-0.22f,k);
            }
            else
            {
                // The raised arm completes its move over 0.45 units through EaseBack, and
                // LerpUnclamped keeps any EaseBack value outside 0..1 instead of clipping it. The
                // shield arm takes a slower 0.7 units with plain SmoothStep.
                float a=EaseBack((u-0.3f)/0.45f);
                float b=Mathf.SmoothStep(0f,1f,(u-0.3f)/0.7f);
                rx=Mathf.LerpUnclamped(0.42f,upX,a); ry=Mathf.LerpUnclamped(0f,upY,a); rz=Mathf.LerpUnclamped(0.32f,upZ,a);
                lx=Mathf.Lerp(0.15f,shieldX,b); ly=Mathf.Lerp(0f,shieldY,b); lz=Mathf.Lerp(-0.22f,shieldZ,b);
            }
            rArmX=rx;rArmY=ry;rArmZ=rz;lArmX=lx;lArmY=ly;lArmZ=lz;
            // Leg weight reaches full at 0.8 units and is cut by up to 70% as the guard lowers;
            // with lowered at 1 it peaks at 0.3.
            float leg=Mathf.SmoothStep(0f,1f,u/0.8f)*(1f-lowered*0.7f);
            rLegX=Mathf.Lerp(rLegX,-0.22f,leg);
            lLegX=Mathf.Lerp(lLegX,0.26f,leg);
            bodyX=bodyX+0.1f*leg;
        }

        internal void StormStartle(float delay)
        {
            // A later call replaces any pending startle time; Startled reads this value every
            // frame.
            startleAt=Time.time+delay;
            Plugin.Log.LogInfo("[herobrine] the turned storm roars at him: he starts");
        }

        private float Startled
        {
            get
            {
                // A negative startleAt means no startle. The value rises linearly to 1 over 0.07 s
                // and then decays with time constant 0.45 s; for example, 0.035 s in gives 0.5.
                if(startleAt<0f || Time.time<startleAt){return 0f;}
                float a=Time.time-startleAt;
                if(a<0.07f){return a/0.07f;}
                // At 0.52 s in (0.45 s past the peak) this gives e^-1, about 0.37.
                return Mathf.Exp(-(a-0.07f)/0.45f);
            }
        }

        // The shove backward, away from the storm's eye.
        private Vector3 StartleOffset()
        {
            float k=Startled;
            WitherStorm ws=WitherStorm.Current;
            // Negligible startles and frames with no storm both give no shove.
            if(k<=0.001f || ws==null){return Vector3.zero;}
            Vector3 dir=Centre-ws.EyePoint;
            // If he stands on the eye point itself, he is pushed straight back instead.
            dir=dir.sqrMagnitude>0.0001f?dir.normalized:-transform.forward;
            // The 0.3 upward lift tips a level shove about 17 degrees upward, and the length is
            // 0.625 at full startle.
            return (dir+Vector3.up*0.3f).normalized*(0.625f*k);
        }

        private void StartlePose(ref float rArmX,ref float rArmZ,ref float lArmX,ref float lArmZ,
                                 ref float rLegX,ref float lLegX,ref float headX,ref float bodyX)
        {
            float k=Startled;
            // Below 0.001 the startle adds nothing. At k = 1 the arms fling out 0.6 sideways and
            // back by 0.55 and 0.45, and the head and body pitch back by about 0.3.
            if(k<=0.001f){return;}
            rArmZ+=0.6f*k; lArmZ-=0.6f*k;
            rArmX-=0.55f*k; lArmX-=0.45f*k;
            rLegX-=0.3f*k; lLegX+=0.15f*k; headX-=0.3f*k; bodyX-=0.28f*k;
        }

        // The storm's eye while it is present, turning and zapping.
        private static Vector3? StormWatch
        {
            get
            {
                WitherStorm ws=WitherStorm.Current;
                // This yields the eye only once the storm is both turning and has begun its zap;
                // in every other case it yields null.
                if(ws!=null && ws.turning && ws.ZapStarted)
                {
                    return ws.EyePoint;
                }
                return null;
            }
        }

        internal void StormGrab(WitherStorm ws)
        {
            // A grab counts only while he is orbiting and not already held, so a repeated grab
            // does nothing.
            if(!orbiting || seized!=Seized.None){return;}
            seized=Seized.Pulled; seizer=ws; seizedAt=Time.time; seizedVel=Vector3.zero;
            // The cast is dropped, teleport cancelled, and the throw scheduled ThrowAfter seconds
            // after the grab for ThrowTick to act on.
            castTarget=0f; teleportAt=-1f; throwAt=seizedAt+ThrowAfter;
            HerobrineFX.PlayNear(HerobrineFX.Hurt,Centre,0.8f,6f,1.15f);
            Plugin.Log.LogInfo("[herobrine] the turned storm's beam has him");
        }

        internal void StormLoose()
        {
            // Only a pull can be let go; any fireball still in his hand fizzles so it is not left
            // floating.
            if(seized!=Seized.Pulled){return;}
            seized=Seized.Loose; looseAt=Time.time;
            if(heldBall!=null){heldBall.Fizzle(); heldBall=null;}
            Plugin.Log.LogInfo("[herobrine] let go: he looks to Lorlador");
        }

        internal void StormNotice()
        {
            // Only the first notice is kept; later calls leave the flinch timing in SeizedPose and
            // the snap of the gaze unchanged.
            if(noticeAt<0f){noticeAt=Time.time;}
        }

        internal void StormDevours()
        {
            // The held ball is put out before RageFall, so it does not outlast him.
            if(heldBall!=null){heldBall.Fizzle(); heldBall=null;}
            Plugin.Log.LogInfo("[herobrine] taken by the turned storm");
            RageFall(true);
        }

        private void LorladorTick(ENT_Player pl,float dt)
        {
            // Clearing teleportAt each frame keeps teleports off for the whole time he is held.
            teleportAt=-1f;
            if(renderers!=null && renderers.Length>0 && renderers[0]!=null && !renderers[0].enabled){Show(true);}
            ShowHurt();
            // castW drains from 1 to 0 in 0.35 s.
            castW=Mathf.MoveTowards(castW,0f,dt/0.35f);
            WaryTick(dt);
            float now=Time.time;
            Vector3 body=Centre;
            // The gaze source is the storm's eye, or a point one unit ahead of him if there is no
            // seizer.
            Vector3 from=seizer!=null?seizer.EyePoint:body+transform.forward;
            Vector3 look; float lookRate=150f;
            if(seized==Seized.Pulled)
            {
                // pulled along the beam toward the storm's mouth
                float u=now-seizedAt;
                Vector3 toBeam=(seizer!=null?seizer.MouthAt:body)-body;
                // The pull speeds up with time held: 0.75 at the grab and 2.75 units per second
                // one second later.
                float speed=(0.6f+1.6f*u)*1.25f;
                Vector3 want=toBeam.sqrMagnitude>0.0001f?toBeam.normalized*speed:Vector3.zero;
                // Exponential smoothing at rate 4 per second, which is frame-rate independent; at
                // 60 fps each frame moves about 6.4% of the way to the wanted velocity.
                seizedVel=Vector3.Lerp(seizedVel,want,1f-Mathf.Exp(-dt*4f));
                transform.position+=seizedVel*dt;
                look=from; lookRate=220f;
                ThrowTick(now);
            }
            else
            {
                // released: he looks to Lorlador and says it
                float w=now-looseAt;
                // After release the leftover pull velocity fades with a 0.22 s time constant, and
                // a gentle bob of at most 0.12 units per second is added.
                seizedVel*=Mathf.Exp(-dt/0.22f);
                transform.position+=seizedVel*dt
                    +Vector3.up*(Mathf.Sin(now*0.8f)*0.12f*dt);
                Vector3 eye=pl.cam!=null?pl.cam.transform.position:pl.transform.position+Vector3.up;
                // For the first 0.4 s after release he still watches the storm quickly, then turns
                // slowly (rate 45) to the player's camera.
                look=w<0.4f?from:eye;
                lookRate=w<0.4f?200f:45f;
                // The line is said once, 0.95 s after release; saidAt then drives the head tilt in
                // TiltWant.
                if(!saidImpressive && w>=0.95f)
                {
                    saidImpressive=true; saidAt=now; Say(LorladorLine);
                }
                // Once the storm has noticed him, his gaze snaps back to it with a stiff spring
                // that overrides the look at the player.
                if(noticeAt>=0f){look=from; lookRate=700f;}
            }
            // Positions and velocities are reset every frame, so the movement bookkeeping records
            // no motion or limb swing while he is carried.
            lastTickPos=prevTickPos=transform.position;
            vel=velocity=intent=Vector3.zero;
            limbAmount=prevLimbAmount=0f;
            LookSpring(look,lookRate,dt);
            float dyaw=Mathf.DeltaAngle(bodyYaw,camYaw);
            // The body yaw follows the head exponentially, at rate 5 per second while pulled and
            // 2.5 per second after release.
            bodyYaw+=dyaw*(1f-Mathf.Exp(-dt*(seized==Seized.Pulled?5f:2.5f)));
            // The body never trails the head by more than 45 degrees. If it would, it is
            // pinned to that edge.
            if(Mathf.Abs(Mathf.DeltaAngle(bodyYaw,camYaw))>45f){bodyYaw=camYaw-Mathf.Sign(Mathf.DeltaAngle(bodyYaw,camYaw))*45f;}
            prevBodyYaw=bodyYaw;
            tickClock=0f;
            float seizeWant=seized==Seized.Pulled?1f:0f;
            // seizeW reaches 1 in 0.18 s when pulled and falls from 1 to 0 over 0.7 s otherwise;
            // SeizedPose smooths it further.
            seizeW=Mathf.MoveTowards(seizeW,seizeWant,dt/(seized==Seized.Pulled?0.18f:0.7f));
            Animate(dt);
        }

        private bool Lively
        {
            get
            {
                return orbiting && (TurnedCalm || seized!=Seized.None);
            }
        }

        // The head: a damped spring from the facing to the look point.
        private void LookSpring(Vector3 look,float k,float dt)
        {
            // Aim from about eye height (0.9 of his height) to the look point.
            Vector3 dir=look-(transform.position+Vector3.up*(height*0.9f));
            // Atan2(x, z) makes yaw 0 point along +Z and 90 along +X.
            float wantYaw=Mathf.Atan2(dir.x,dir.z)*Mathf.Rad2Deg;
            // Looking up gives a negative pitch, and the target is clamped to ±80 degrees.
            float wantPitch=Mathf.Clamp(-Mathf.Atan2(dir.y,new Vector2(dir.x,dir.z).magnitude)*Mathf.Rad2Deg,-80f,80f);
            // Critical damping would be 2√k, so 1.44√k is a damping ratio of 0.72, a slight
            // overshoot; at k = 150, damp is about 17.6.
            float damp=1.44f*Mathf.Sqrt(k);
            // DeltaAngle wraps the error, so the head always turns the short way round.
            lookYawV+=(k*Mathf.DeltaAngle(camYaw,wantYaw)-damp*lookYawV)*dt;
            lookPitchV+=(k*(wantPitch-camPitch)-damp*lookPitchV)*dt;
            camYaw+=lookYawV*dt;
            // The pitch limit of ±85 sits beyond the ±80 target, which leaves room for overshoot.
            camPitch=Mathf.Clamp(camPitch+lookPitchV*dt,-85f,85f);
        }

        private float TiltWant()
        {
            float ws=WaryS;
            // This returns 0.26 only in the 2.35–3.1 span of the wary pose, and only when not
            // seized.
            if(seized==Seized.None && ws>=2.3500001f && ws<3.1f)
            {
                return 0.26f;
            }
            // After his line he tilts 0.14 for 2.2 seconds, unless the storm has noticed him.
            if(saidAt>=0f && Time.time-saidAt<2.2f && noticeAt<0f)
            {
                return 0.14f;
            }
            return 0f;
        }

        // The idle life layered over the pose: every output chases its target
        // on its own spring, and the tilt has a spring of its own.
        private void LifeLayer(float dt,ref float rArmX,ref float rArmY,ref float rArmZ,
                               ref float lArmX,ref float lArmY,ref float lArmZ,
                               ref float rLegX,ref float lLegX,ref float bodyX)
        {
            // When he is not lively, or no time has passed, the layer switches off, so the next
            // lively frame re-seeds every spring from the current pose instead of jumping.
            if(!Lively || dt<=0f)
            {
                lifeOn=false;
                lifeTilt=lifeTiltV=0f;
                return;
            }
            Vector3 now=transform.position;
            if(!lifeOn){lifeLast=now;}
            // His own velocity, divided by 1.25; on the first frame it is zero because lifeLast
            // was just set, and the Max guard stops a tiny dt from blowing it up.
            Vector3 map=(now-lifeLast)/Mathf.Max(1e-4f,dt)/1.25f;
            lifeLast=now;
            Vector3 forward=Quaternion.Euler(0f,bodyYaw,0f)*Vector3.forward;
            // Forward speed is clamped to ±6 and smoothed at rate 6 per second. Moving forward at
            // 2.5 units per second gives 2, which pushes rLegX by 0.18.
            lifeFwd=Mathf.Lerp(lifeFwd,Mathf.Clamp(Vector3.Dot(map,forward),-6f,6f),1f-Mathf.Exp(-dt*6f));
            rLegX+=lifeFwd*0.09f;
            lLegX+=lifeFwd*0.07f;
            bodyX-=lifeFwd*0.035f;
            float[] outs={rArmX,rArmY,rArmZ,lArmX,lArmY,lArmZ,rLegX,lLegX,bodyX,0f};
            // The throw window runs from 0.05 s before throwAt to 0.6 s after; inside it the arm
            // springs stiffen sharply.
            bool cast=throwAt>=0f && Time.time>=throwAt-0.05f && Time.time<throwAt+0.6f;
            if(!lifeOn)
            {
                lifeOn=true;
                for(int i=0;i<9;i++){lifeX[i]=outs[i];lifeV[i]=0f;}
            }
            // Indices 0–2 are the right arm, 3–5 the left arm, 6–7 the legs and 8 the body. Each
            // has a stiffness lagK and a damping ratio rb2.
            for(int i=0;i<9;i++)
            {
                float lagK,rb2;
                if(i<3)
                {
                    lagK=cast?700f:150f; rb2=cast?0.75f:0.55f;
                }
                else if(i<6)
                {
                    lagK=cast?1100f:190f; rb2=cast?0.8f:0.5f;
                }
                else if(i<8)
                {
                    lagK=48f; rb2=0.42f;
                }
                else
                {
                    lagK=85f; rb2=0.55f;
                }
                // Damping is 2·ratio·√k; for the idle right arm (150, 0.55) that is about 13.5,
                // and for the left arm while casting (1100, 0.8) about 53.1.
                float w=2f*rb2*Mathf.Sqrt(lagK);
                // Two half-steps per frame, each updating velocity before position, keep the stiff
                // casting springs stable.
                for(int s=0;s<2;s++)
                {
                    float h=dt*0.5f;
                    lifeV[i]+=(lagK*(outs[i]-lifeX[i])-w*lifeV[i])*h;
                    lifeX[i]+=lifeV[i]*h;
                }
            }
            rArmX=lifeX[0]; rArmY=lifeX[1]; rArmZ=lifeX[2];
            lArmX=lifeX[3]; lArmY=lifeX[4]; lArmZ=lifeX[5];
            rLegX=lifeX[6]; lLegX=lifeX[7]; bodyX=lifeX[8];
            // Tilt spring stiffness is 45 with damping 1.2√45 ≈ 8.05, a damping ratio of 0.6.
            float f=45f, ku=1.2f*Mathf.Sqrt(f);
            lifeTiltV+=(f*(TiltWant()-lifeTilt)-ku*lifeTiltV)*dt; lifeTilt+=lifeTiltV*dt;
        }

        private float LifeTilt
        {
            get
            {
                // The spring state itself is cleared by LifeLayer when he stops being lively.
                if(!Lively){return 0f;}
                return lifeTilt;
            }
        }

        // His hand in world space, down the left arm from its pivot.
        private Vector3 Hand
        {
            get
            {
                // The point lies 10·scale down the left arm's local Y from its pivot; without that
                // arm, his centre is used.
                if(armL==null){return Centre;}
                return armL.TransformPoint(new Vector3(0f,-10f*scale,0f));
            }
        }

        private bool ThrowDue(int bit,float at,float u)
        {
            // Each beat has a bit in throwEvents and fires on the first call where u has reached
            // its time; it returns false from then on.
            if((throwEvents&(1<<bit))!=0 || u<at){return false;}
            throwEvents|=1<<bit;
            return true;
        }

        private void HoldFlint(bool flint)
        {
            // The flint is built only the first time it is needed.
            if(flint && flintGo==null){MakeFlint();}
            if(flintGo!=null){flintGo.SetActive(flint);}
            // The pick shows only when the flint is put away and his weapon is out.
            if(pickGo!=null){pickGo.SetActive(!flint && weaponOut);}
            renderers=GetComponentsInChildren<Renderer>(true); // the flint's parts exist now
        }

        // The throw while he is held: timed beats, then the fireball leaves
        // his hand for the storm's eye.
        private void ThrowTick(float now)
        {
            // Nothing happens before throwAt or after the ball has been thrown.
            if(thrownBall || throwAt<0f || now<throwAt){return;}
            float u=now-throwAt;
            fbFwd=transform.forward;
            // Beats 0–4 each fire once at their own time: draw the flint, strike, strike and catch
            // a ball, put the flint away, and a swing sound at 0.66 s.
            if(ThrowDue(0,TSwap,u)){HoldFlint(true); HerobrineFX.PlayNear(HerobrineFX.Swing,Centre,0.5f,6f,1.3f);}
            if(ThrowDue(1,TStrike1,u)){Strike(false);}
            if(ThrowDue(2,TCatch,u)){Strike(true); heldBall=HerobrineFireball.Make(Hand);} // spawns small and grows as he holds it
            if(ThrowDue(3,TBack,u)){HoldFlint(false);}
            if(ThrowDue(4,0.66f,u)){HerobrineFX.PlayNear(HerobrineFX.Swing,Centre,0.8f,6f,0.85f);}
            // The ball follows his hand and grows.
            if(heldBall!=null && u<TLoose)
            {
                // The ball sits 0.15 above the hand and grows from 0.2 to 0.75 over the 0.34 s
                // after the catch.
                heldBall.Hold(Hand+Vector3.up*0.14999999f,Mathf.Lerp(0.2f,0.75f,Mathf.SmoothStep(0f,1f,(u-TCatch)/0.33999997f)));
                return;
            }
            // At TLoose the held ball is let fly, and only once.
            if(heldBall==null || u<TLoose){return;}
            thrownBall=true;
            HerobrineFireball ball=heldBall; heldBall=null;
            // The seizer and the ball's position are copied to locals so that the lambdas below
            // capture them.
            WitherStorm ws=seizer; Vector3 src=ball.transform.position;
            Vector3 eye=ws!=null?ws.EyePoint:src+transform.forward;
            ball.Launch(eye-src,this,(int)blockMask);
            // The fireball keeps seeking the live eye point and falls back to the last eye
            // position if the storm is gone; on hit it stuns the storm.
            ball.Seek(()=>ws!=null?ws.EyePoint:eye,
                at=>ws?.StunByFireball(),1.05f);
            HerobrineFX.PlayNear(HerobrineFireballArt.GhastFireball,src,1f,12f,1.05f);
            CL_CameraControl.Shake?.Invoke(0.04f);
            Plugin.Log.LogInfo("[herobrine] seized: a fireball into its face");
        }

        private void SeizedPose(ref float rArmX,ref float rArmY,ref float rArmZ,
                                ref float lArmX,ref float lArmY,ref float lArmZ,
                                ref float rLegX,ref float lLegX,ref float bodyX,float headX)
        {
            float now=Time.time;
            // Smoothstep of seizeW: 0.5 stays 0.5, and 0.25 becomes about 0.156.
            float blend=seizeW*seizeW*(3f-2f*seizeW);
            // Each flail sums two sines of unrelated frequencies, so the thrashing does not
            // visibly repeat.
            float flail=Mathf.Sin(now*5.1f)*0.12f
                      +Mathf.Sin(now*8.3f)*0.05f;
            float flail2=Mathf.Sin(now*4.3f+1f)*0.12f
                       +Mathf.Sin(now*7.7f+2f)*0.05f;
            float sRx=0.35f+flail, sRy=0f, sRz=1.15f+flail2;
            float sLx=0.3f-flail2, sLy=0f, sLz=-1.1f-flail;
            float sBodyX=-0.12f+flail*0.3f;
            float legR=0.45f+Mathf.Sin(now*3.6f)*0.2f, legL=0.3f-Mathf.Sin(now*3.6f+1.3f)*0.2f;
            // For 1.35 s from throwAt, keyframed throw angles replace the flailing ones.
            if(throwAt>=0f && now>=throwAt && now<throwAt+1.35f)
            {
                float u=now-throwAt;
                Sample(ThrowKeys,u,throwPose,2);
                // k rises after 0.62 s and falls 0.2 s before 1.15 s, clamped to 0..1.
                float k=Mathf.Clamp01(Mathf.Min((u-0.62f)/0.1f,(1.15f-u)/0.2f));
                sRx=throwPose[0]; sRy=throwPose[1]; sRz=throwPose[2];
                // During that window the left arm's X picks up the head's pitch, scaled by k.
                sLx=throwPose[3]+headX*k; sLy=throwPose[4]; sLz=throwPose[5];
                sBodyX=throwPose[6];
            }
            rArmX=Mathf.Lerp(rArmX,sRx,blend); rArmY=Mathf.Lerp(rArmY,sRy,blend); rArmZ=Mathf.Lerp(rArmZ,sRz,blend);
            lArmX=Mathf.Lerp(lArmX,sLx,blend); lArmY=Mathf.Lerp(lArmY,sLy,blend); lArmZ=Mathf.Lerp(lArmZ,sLz,blend);
            rLegX=Mathf.Lerp(rLegX,legR,blend); lLegX=Mathf.Lerp(lLegX,legL,blend);
            bodyX=Mathf.Lerp(bodyX,sBodyX,blend);
            if(noticeAt>=0f)
            {
                float k=now-noticeAt;
                // The flinch has the same shape as Startled: a rise over 0.07 s, then decay with a
                // 0.35 s time constant.
                float blend2=k<0.07f?k/0.07f:Mathf.Exp(-(k-0.07f)/0.35f);
                rArmZ+=0.45f*blend2; lArmZ-=0.6f*blend2; rArmX-=0.5f*blend2; lArmX-=0.4f*blend2;
                rLegX-=0.35f*blend2; lLegX+=0.2f*blend2; bodyX-=0.3f*blend2;
            }
        }

        // The storm comes only with the arena up and both husks made.
        private bool WantsStorm
        {
            get
            {
                // It also needs him raging and vulnerable, the storm not yet called, and YourWay
                // set.
                return rage && vulnerable && !stormCalled && EndDimension.YourWay && EndDimension.ArenaUp
                    && WitherHusk.Has(0) && WitherHusk.Has(1);
            }
        }

        private bool StormAt(float lifeAfter)
        {
            // True once his remaining life is at or below RageLife·Last and the storm is wanted.
            return lifeAfter<=RageLife*Last && WantsStorm;
        }

        private static Vector3 Orbit(float ang,float bob)
        {
            // A point 20 units out from TopCentre at angle ang (0 is +Z), at height (9 +
            // bob)·1.25, which is 11.25 units up when bob is 0.
            return EndDimension.TopCentre+new Vector3(Mathf.Sin(ang),0f,Mathf.Cos(ang))*20f+Vector3.up*((9f+bob)*1.25f);
        }

        internal void CallStorm()
        {
            // A repeat call is ignored only when both flags are already set.
            if(stormCalled && orbiting){return;}
            ENT_Player pl=ENT_Player.playerObject;
            if(pl==null || !EndDimension.ArenaUp){return;}
            stormCalled=orbiting=true;
            StormQuiet=true;
            // Rage life is capped at 99.5% of the RageLife·Last threshold, so he stays below it.
            rageLife=Mathf.Min(rageLife,RageLife*Last*0.995f);
            FireballAbort();
            spot=null;
            search=null;
            eating=false;
            backAt=teleportAt=-1f;
            teleportNear=critJump=false;
            drawStart=attackTime=-1f;
            burst=0;
            velocity=intent=vel=Vector3.zero;
            path.Clear();
            walking=grounded=wantLand=false;
            crouching=false;
            SetHeight(Height);
            limbAmount=prevLimbAmount=0f;
            HideHeld();
            // The renderer list is refreshed after HideHeld so that Show acts on the current
            // parts.
            renderers=GetComponentsInChildren<Renderer>(true);
            MCMob.VanishAll();
            Vector3 top=EndDimension.TopCentre;
            Vector3 from=transform.position;
            Vector3 toPlayer=pl.transform.position-top;
            // Atan2(-x, -z) places his ring point on the side of the arena centre opposite the
            // player.
            orbitAng=Mathf.Atan2(-toPlayer.x,-toPlayer.z);
            // The random sign also sets the swirl direction of the cast motes.
            orbitDir=Random.value<0.5f?-1f:1f;
            Vector3 to=Orbit(orbitAng,0f);
            HerobrineFX.Play(HerobrineFX.EndermanPortal,from+Vector3.up,1f);
            HerobrineFX.Portal(from,to,0.8f,Height);
            // Both tick positions are set to the destination, so nothing reads a jump from his old
            // spot.
            transform.position=lastTickPos=prevTickPos=to;
            HerobrineFX.Play(HerobrineFX.EndermanPortal,to+Vector3.up,1f);
            Show(true);
            if(Plugin.Instance!=null)
            {
                // The preload runs on the plugin's coroutine runner, not on this component.
                Plugin.Instance.StartCoroutine(WitherStorm.Preload());
            }
            stormCall=StartCoroutine(StormCall(pl));
            Plugin.Log.LogInfo(string.Format("[herobrine] the storm called: up round the arena at a tenth ({0:0.#}/{1:0.#})",rageLife,RageLife));
        }

        private static void Say(string line)
        {
            MCChat.Add("<Herobrine> "+line,Color.white);
        }

        private bool Gone(ENT_Player pl)
        {
            // Returns false while the player lives inside the End with the arena up; otherwise it
            // clears the storm flags, destroys the rift, and each caller ends the coroutine.
            if(pl!=null && !pl.dead && EndDimension.Inside && EndDimension.ArenaUp){return false;}
            StormQuiet=BarHidden=false;
            if(rift!=null){Destroy(rift.gameObject);}
            return true;
        }

        // He speaks his lines, opens the rift in the middle of the arena, and
        // waits out the storm before coming back to the fight.
        private IEnumerator StormCall(ENT_Player pl)
        {
            // Each line waits its gap first; for example, the second line is said 3.8 s after the
            // start.
            float[] gaps={1.4f,2.4f,2.8f,3.2f,4.6f};
            for(int i=0;i<StormLines.Length;i++)
            {
                yield return SceneClock.Wait(gaps[i]);
                if(Gone(pl)){yield break;}
                Say(StormLines[i]);
            }
            yield return SceneClock.Wait(3.7f);
            if(Gone(pl)){yield break;}
            Vector3 centre=EndDimension.TopCentre;
            castAt=centre;
            castTarget=1f;
            // For 1.7 s he casts toward the centre, with motes only once castW has passed 0.6.
            float until=SceneClock.Now+1.7f;
            while(SceneClock.Now<until)
            {
                if(Gone(pl)){yield break;}
                if(castW>0.6f){CastMotes(centre);}
                yield return null;
            }
            rift=SpaceFracture.Rift(EndDimension.Root,centre+Vector3.up*0.004f,3.3f,2.9f,20261108);
            // The rift starts at 0.02 scale and is grown by the loop below.
            if(rift!=null){rift.transform.localScale=new Vector3(0.02f,0.02f,1f);}
            PlayPortalOpen(centre);
            CL_CameraControl.Shake.Invoke(0.02f);
            Plugin.Log.LogInfo("[herobrine] the End opened in the arena");
            float t0=SceneClock.Now;
            while(SceneClock.Now<t0+1.4f)
            {
                float t=Mathf.Clamp01((SceneClock.Now-t0)/1.4f);
                // An ease-out growth quantised to eighths for a stepped look: t = 0.25 gives
                // 0.375, and t = 0.5 gives 0.75.
                float s=Mathf.Floor((1f-(1f-t)*(1f-t))*8f)/8f;
                if(rift!=null){rift.transform.localScale=new Vector3(Mathf.Max(0.02f,s),Mathf.Max(0.02f,s),1f);}
                CastMotes(centre);
                yield return null;
            }
            castTarget=0f;
            yield return SceneClock.Wait(0.6f);
            if(Gone(pl)){yield break;}
            WitherStorm ws=WitherStorm.Rise(pl,centre);
            // If no storm rises, the rift closes and he returns to the fight 2 s later.
            if(ws==null)
            {
                Plugin.Log.LogWarning("[herobrine] the storm did not come: back to the fight");
                CloseRift();
                yield return SceneClock.Wait(2f);
                ComeBack(pl);
                yield break;
            }
            // Wait until the storm wakes or starts its zap.
            while(ws!=null && !ws.awake && !ws.ZapStarted)
            {
                if(Gone(pl)){yield break;}
                yield return null;
            }
            // When turning, the rift closes after 1.2 s and the wait continues; if the storm is
            // destroyed or stops turning without waking, the coroutine ends here without ComeBack.
            if(ws!=null && ws.turning)
            {
                yield return SceneClock.Wait(1.2f);
                CloseRift();
                while(ws!=null && ws.turning && !ws.awake)
                {
                    if(Gone(pl)){yield break;}
                    yield return null;
                }
                if(ws==null || !ws.awake){yield break;}
            }
            BarHidden=true;
            yield return SceneClock.Wait(1.2f);
            CloseRift();
            // Wait until the storm object compares equal to null.
            while(ws!=null)
            {
                if(Gone(pl)){yield break;}
                yield return null;
            }
            Plugin.Log.LogInfo("[herobrine] the storm is gone");
            yield return SceneClock.Wait(1.6f);
            if(Gone(pl)){yield break;}
            Say(StormEndLine);
            yield return SceneClock.Wait(2.4f);
            if(Gone(pl)){yield break;}
            ComeBack(pl);
        }

        private void ComeBack(ENT_Player pl)
        {
            orbiting=false;
            castTarget=castW=0f;
            stormCall=null;
            StormQuiet=BarHidden=false;
            // The portal effect starts and ends at his current position, marking him leaving the
            // ring.
            HerobrineFX.Play(HerobrineFX.EndermanPortal,Centre,1f);
            HerobrineFX.Portal(transform.position,transform.position,0.8f,Height);
            Show(false);
            Return(pl,true);
            ShowHeld();
            lastHitAt=Time.time;
            // Taking a hit and swinging are both pushed back from now, with the first swing 0.6 s
            // away.
            nextSwing=Time.time+0.6f;
            Plugin.Log.LogInfo("[herobrine] back to the fight");
        }

        private void CloseRift()
        {
            RiftCloser closer=new RiftCloser();
            // With no rift there is nothing to close; the field is cleared before the closing
            // starts, so a second call does nothing.
            if(rift==null){return;}
            closer.rift=rift;
            rift=null;
            // Closing runs on the plugin's runner, so it carries on apart from this component.
            Plugin.Instance.StartCoroutine(closer.Close());
        }

        private static void PlayPortalOpen(Vector3 at)
        {
            PortalOpenLoader loader=new PortalOpenLoader();
            loader.at=at;
            // A cached clip plays at once; otherwise only one load is started, and calls made
            // while it is loading play nothing here.
            if(portalOpen!=null)
            {
                HerobrineFX.Play(new AudioClip[]{portalOpen},loader.at,1f);
                return;
            }
            if(portalOpenLoading || Plugin.Instance==null){return;}
            portalOpenLoading=true;
            Plugin.Instance.StartCoroutine(loader.Load());
        }

        // Motes of smoke from his hand, swirling round the centre of the cast.
        private void CastMotes(Vector3 centre)
        {
            // The motes come from the right hand, 10·scale down the arm, not from the left hand
            // that Hand uses.
            Vector3 hand=armR!=null?armR.TransformPoint(new Vector3(0f,-10f*scale,0f)):Centre;
            if(FlintSteel.Smoke==null || FlintSteel.Smoke.Length==0){return;}
            // A fractional accumulator emits 110 motes per second, at most 8 per frame. At 60 fps
            // it adds 1.83 a frame: one mote with 0.83 carried, then two with 0.67 carried.
            castMotes+=Time.deltaTime*110f;
            int count=Mathf.Min(8,(int)castMotes);
            castMotes-=count;
            for(int i=0;i<count;i++)
            {
                Vector3 from=hand+Random.insideUnitSphere*0.08f;
                // About 30% of the motes are pale; the rest are deep violet.
                Color tint=Random.value<0.3f?new Color(0.95f,0.75f,1f,1f):new Color(0.75f,0.3f,1f,1f);
                MCParticles.Swirl(FlintSteel.Smoke,from,centre+Vector3.up*0.05f,orbitDir*Random.Range(1.6f,2.6f),
                    Random.Range(0f,1.6f),Random.Range(1.15f,1.5f),Random.Range(0.1f,0.18f),tint);
            }
        }
    }
}
