/*
 * Drives one seabird around a moving boat by swapping two animated bodies under a shared root: one
 * sits on perches, the other flies. Outside code calls Arrive or PlaceOn to start her, sets
 * request flags (Leave, GoFish, GoSnack, GoTo, Fed, Beg), and calls Tick every frame. Tick
 * advances a private clock, plays queued sounds, and runs the handler for the current Mode. Each
 * handler steers, animates and eventually switches to the next mode. The perched brain picks poses
 * and one-shot clips and springs into flight. Flight modes land, hover, dive for fish, or circle
 * the ship and leave.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GalroLin {
    // One booby: her perched body and her airborne body, and the swap
    // between them. A crossfade cannot run between two scenes, so showing
    // one means hiding the other.
    internal class BirdFlight {
        /// <summary>
        /// Values for the perched controller's integer State parameter.
        /// </summary>
        const int Idle=0, Look=1, Preen=2, Sleep=3, Pace=4, Call=5, Hunker=6,
                  Spring=7, Eat=8, Alarm=9, Brown=10;
        /// <summary>
        /// Values for the flight controller's State parameter. NoState is written just before the
        /// Land crossfade, so the cached _state and the parameter still agree.
        /// </summary>
        const int Glide=0, Flap=1, Hover=2, Dive=3, HoverDown=4,
                  HoverCry=5, HoverDownCry=6, NoState=9;
        /// <summary>
        /// The *Start values are delays in seconds between entering a clip and playing its sound.
        /// LandT is the length of the final descent in seconds, used by LandPos and LandingTick.
        /// </summary>
        const float CallStart=0.517f, AlarmStart=0.317f, BrownStart=0.25f,
                    CryStart=0.25f, LandT=1.6f, LandV=7f, LandD=0.6f;

        /// <summary>
        /// Handles into one instantiated prefab. tip is the beak tip in jaw-bone space and is only
        /// valid when hasTip is set by FindTip.
        /// </summary>
        class Body {
            public GameObject go;
            public Animator anim;
            public SkinnedMeshRenderer smr;
            public Transform chest, jaw;
            public Vector3 tip;
            public bool hasTip;
        }

        internal readonly Transform Root;
        readonly BirdWorld W;
        /// <summary>
        /// _p is the perched body and _f the flight body. _cur is whichever Show last made visible;
        /// it is null until the first Show, so Tick does nothing before that.
        /// </summary>
        readonly Body _p, _f;
        Body _cur;
        /// <summary>
        /// Her intended world scale. Hang divides it by the parent's lossy scale.
        /// </summary>
        readonly float _size;
        // The chest as the settle, land and take-off poses put it, measured
        // from each body's own root.
        readonly Vector3 _pSettle, _fLand, _fTake;

        enum Mode { Perched, Springing, Climbing, ToLand, Landing, ToHover,
                    Hovering, ToDive, Diving, Under, Carrying, Dropping,
                    Circling, Away, Gone }
        enum Then { Perch, Hover, Fish, Snack, Leave }
        /// <summary>
        /// Starts at Gone, so Tick is inert until Arrive or PlaceOn sets a live mode.
        /// </summary>
        Mode _mode=Mode.Gone;
        int _state=-1;     // what the controller is already playing
        BirdPerch _perch;  // where she is sitting

        /// <summary>
        /// Each body has its own Animator, so the cached _state is cleared and the next SetState
        /// always writes. Zeroing _lastClip makes Beats treat the first looping clip as new.
        /// </summary>
        void Show(Body b){ _cur=b; _state=-1; _lastClip=0;
               _p.go.SetActive(b==_p); _f.go.SetActive(b==_f); }

        // Keeps her world size whatever the scale of what she hangs from.
        void Hang(Transform parent){ Root.SetParent(parent,true);
            // Example: with size 1.2 under a parent of scale 2, her local scale becomes 0.6,
            // keeping 1.2 in the world.
            var ps=parent.lossyScale;
            Root.localScale=new Vector3(_size/ps.x,_size/ps.y,_size/ps.z); }

        /// <summary>
        /// Builds both bodies under Root, samples the reference chest poses, then hides both. The
        /// mode stays Gone.
        /// </summary>
        internal BirdFlight(GameObject perchPrefab, GameObject flyPrefab,
                            BirdWorld world, float size){
            W=world; _size=size;
            Root=new GameObject("GalroLin booby").transform;
            Root.SetParent(W.FlightParent,true);
            _p=Make(perchPrefab,"Booby on her perch");
            _f=Make(flyPrefab,"Booby in the air");
            // Settle at its start, Land at its end and TakeOff at its start. These are the poses
            // the handoffs between bodies line up against.
            _pSettle=ChestAt(_p,"Settle",0f);
            _fLand=ChestAt(_f,"Land",1f);
            _fTake=ChestAt(_f,"TakeOff",0f);
            FindTip(_f);
            _p.go.SetActive(false); _f.go.SetActive(false);
            // The first relocation to another perch is allowed 900 to 2400 seconds into her own
            // clock.
            _relocAt=UnityEngine.Random.Range(900f,2400f);
        }

        /// <summary>
        /// The body sits at Root with an identity local transform, so its root is Root. The prefab
        /// must hold an Animator and a SkinnedMeshRenderer, or the next lines throw. If several
        /// bones share a name, the last one met in the walk is kept.
        /// </summary>
        Body Make(GameObject prefab,string name){
            var o=UnityEngine.Object.Instantiate(prefab,Root,false);
            o.name=name;
            o.transform.localPosition=Vector3.zero;
            o.transform.localRotation=Quaternion.identity;
            o.transform.localScale=Vector3.one;
            var b=new Body{ go=o,
                anim=o.GetComponentInChildren<Animator>(true),
                smr=o.GetComponentInChildren<SkinnedMeshRenderer>(true) };
            b.anim.applyRootMotion=false;      // we place her; the engine does not
            b.anim.cullingMode=AnimatorCullingMode.AlwaysAnimate; // out of the camera
            foreach(var t in o.GetComponentsInChildren<Transform>(true)){
                if(t.name=="chest") b.chest=t; else if(t.name=="jaw") b.jaw=t; }
            return b;
        }
        /// <summary>
        /// Rebind resets the controller, Play jumps to the normalized time, and Update(0) evaluates
        /// that pose without advancing. The chest is returned in unscaled body space; callers
        /// multiply by _size.
        /// </summary>
        Vector3 ChestAt(Body b,string state,float norm){
            b.anim.Rebind(); b.anim.Play(state,0,norm); b.anim.Update(0f);
            return b.go.transform.InverseTransformPoint(b.chest.position);
        }
        /// <summary>
        /// Writing the parameter only on change lets handlers call this every frame.
        /// </summary>
        void SetState(int s){ if(s==_state) return;
            _state=s; _cur.anim.SetInteger("State",s); }

        /// <summary>
        /// Entered is true as soon as a transition into the state begins. In needs the state to be
        /// current with no transition running.
        /// </summary>
        bool Entered(string s){ var a=_cur.anim;
            return a.GetCurrentAnimatorStateInfo(0).IsName(s) ||
                   (a.IsInTransition(0) && a.GetNextAnimatorStateInfo(0).IsName(s)); }
        bool In(string s){ var a=_cur.anim; return !a.IsInTransition(0)
                                        && a.GetCurrentAnimatorStateInfo(0).IsName(s); }

        // A sound with a delay waits here until Tick plays it.
        class Due { public float at; public string name; }
        /// <summary>
        /// Pending delayed sounds, checked against _now in Tick.
        /// </summary>
        readonly List<Due> _due=new List<Due>();
        void Sound(string name,float delay=0f){
            if(delay<=0f){ W.Play(name); return; }
            _due.Add(new Due{at=_now+delay,name=name}); }

        // ------------------------------------------------------------ flight

        internal void Arrive(BirdPerch to=null){
            Hang(W.FlightParent); Show(_f);
            // s is the horizontal direction to the boat's right.
            Vector3 bow=W.BoatBow, s=Vector3.Cross(Vector3.up,bow);
            Vector3 at=W.BoatPos - bow*170f
                     + s*(UnityEngine.Random.value<0.5f ? 70f : -70f);
            at.y=W.SeaY(at)+38f;
            Root.position=at;
            // Atan2(x,z) gives a heading in degrees with 0 along +z, the convention every _yaw
            // here uses.
            _yaw=Mathf.Atan2(bow.x,bow.z)*Mathf.Rad2Deg;
            _vel=bow*8f;
            _f.anim.Rebind(); _f.anim.Play("Glide",0,0f); _f.anim.Update(0f);
            SetState(Glide);
            // A perch given is where she lands; otherwise she picks a high one.
            _landOn = to!=null ? to : PickHigh();
            _landStage=0; _mode=Mode.ToLand;
            _wingAt=_now+2f;
            W.Note("the booby comes in from astern, for "+
                   (_landOn!=null ? _landOn.Name : "nothing")+".");
        }

        /// <summary>
        /// Sets her straight onto a perch with no flight. A null perch is ignored. Idle is then
        /// held for 8 seconds.
        /// </summary>
        internal void PlaceOn(BirdPerch p){
            if(p==null) return;
            _perch=p;
            Show(_p);
            Hang(p.Parent);
            Root.localPosition=p.Local;
            Root.localRotation=p.LocalTurn;
            _p.anim.Rebind(); SetState(Idle);
            _p.anim.Update(0f);
            _since=0f; _holdUntil=_now+8f;
            _mode=Mode.Perched;
        }

        /// <summary>
        /// These flags are only read inside Tick. Leave is honoured while perched, hovering or
        /// landing via BeginCircle; fish and snack only from a perch.
        /// </summary>
        internal void Leave(){ _leave=true; }
        internal void GoFish(){ _fish=true; }
        internal void GoSnack(){ _snack=true; }
        // Where the perched brain says she should be: moved there when she
        // next can.
        internal void GoTo(BirdPerch p){ _want=p; }
        internal void Fed(){ _eatNext=true; }
        /// <summary>
        /// Ignored unless she is perched and idle of one-shots. It also pushes the next automatic
        /// beg 20 s away.
        /// </summary>
        internal void Beg(){ if(_mode==Mode.Perched && _once==null){
            StartOnce(Brown,"Brown","bird_brown",BrownStart); _begAt=_now+20f; } }

        internal bool IsGone   { get{ return _mode==Mode.Gone; } }
        internal bool IsPerched{ get{ return _mode==Mode.Perched; } }
        // In the air at all: every mode but Perched and Gone.
        internal bool Flying   { get{ return _mode!=Mode.Perched && _mode!=Mode.Gone; } }
        internal BirdPerch PerchNow{ get{ return _perch; } }
        internal string Doing { get{ return _mode.ToString(); } }
        // What is driving her now, for the inspector: the two skeletons
        // and the renderer that is on show.
        internal Animator PerchAnim  { get{ return _p.anim; } }
        internal Animator FlyAnim    { get{ return _f.anim; } }
        internal SkinnedMeshRenderer Skin{ get{ return _cur.smr; } }
        internal GameObject PerchBody{ get{ return _p.go; } }

        /// <summary>
        /// The clock advances only on positive dt. Due sounds are scanned backwards so RemoveAt
        /// does not skip an entry. Beats runs only while the flight body is visible, so nothing
        /// sounds while she is under water.
        /// </summary>
        internal void Tick(float dt){
            if(dt<=0f || _mode==Mode.Gone || _cur==null) return;
            _now+=dt;
            for(int i=_due.Count-1;i>=0;i--)
                if(_now>=_due[i].at){ W.Play(_due[i].name); _due.RemoveAt(i); }
            switch(_mode){
                case Mode.Perched:   PerchedTick(dt);   break;
                case Mode.Springing: SpringingTick(dt); break;
                case Mode.Climbing:  ClimbingTick(dt);  break;
                case Mode.ToLand:    ToLandTick(dt);    break;
                case Mode.Landing:   LandingTick(dt);   break;
                case Mode.ToHover:   ToHoverTick(dt);   break;
                case Mode.Hovering:  HoveringTick(dt);  break;
                case Mode.ToDive:    ToDiveTick(dt);    break;
                case Mode.Diving:    DivingTick(dt);    break;
                case Mode.Under:     UnderTick(dt);     break;
                case Mode.Carrying:  CarryingTick(dt);  break;
                case Mode.Dropping:  DroppingTick(dt);  break;
                case Mode.Circling:  CirclingTick(dt);  break;
                case Mode.Away:      AwayTick(dt);      break;
            }
            if(_cur==_f && _f.go.activeSelf) Beats();
        }

        /// <summary>
        /// The carried fish goes first because it may be parented under her jaw.
        /// </summary>
        internal void Destroy(){
            if(_carry!=null) W.Remove(_carry);
            if(Root!=null) W.Remove(Root.gameObject);
        }

        // Wingbeat sounds from the clips' own frames: three in TakeOff, two
        // in Land, one a cycle in Flap and Hover, six in the lower hovers.
        void Beats(){
            var s=_f.anim.GetCurrentAnimatorStateInfo(0);
            if(s.IsName("TakeOff")){
                float fr=s.normalizedTime*42f;
                if((_takeF<6f && fr>=6f) || (_takeF<18f && fr>=18f) || (_takeF<30f && fr>=30f))
                    W.Play("beat");
                _takeF=fr;
            } else _takeF=0f;
            if(s.IsName("Land")){
                float fr=s.normalizedTime*48f;
                if((_landF<18f && fr>=18f) || (_landF<29f && fr>=29f)) W.Play("beat");
                _landF=fr;
            } else _landF=0f;
            int per = s.IsName("Flap") || s.IsName("Hover") ? 1
                    : s.IsName("HoverDown") || s.IsName("HoverCry") || s.IsName("HoverDownCry") ? 6 : 0;
            if(per==0){ _lastClip=0; return; }
            float frac=s.normalizedTime*per; frac-=Mathf.Floor(frac);
            if(_lastClip!=s.shortNameHash || frac<_lastFrac) W.Play("beat");
            _lastClip=s.shortNameHash; _lastFrac=frac;
        }

        // -------------------------------------------------------------- brain

        BirdPerch _want;      // where the brain last asked her to be
        float _begAt;         // when she may next give up on the man and beg
        /// <summary>
        /// Her own clock: the sum of every positive dt given to Tick. All the *At and *Until times
        /// here are on it.
        /// </summary>
        float _now;
        /// <summary>
        /// _t is a per-mode timer reused by climbing, under water, dropping and going away. _yaw,
        /// _pitch and _bank are in degrees. _wingAt is the earliest time Wings may switch Flap and
        /// Glide.
        /// </summary>
        float _t, _yaw, _pitch, _bank, _wingAt;
        Vector3 _vel, _awayDir;

        int  _landStage;          // 0 = off to the side, 1 = on the line
        float _landLeft;          // seconds left on the descent
        Vector3 _landOff;         // miss at the moment she begins to settle

        float _since;             // since she sat on her perch
        float _holdUntil;         // the pose she was given is kept until then
        float _relocAt;           // when she may next think of another rail
        /// <summary>
        /// _clearFor counts seconds the land has stayed visible while hovering. _ang and _swept are
        /// circling angles in radians. _timeout is the deadline for the current spring, one-shot or
        /// cry. _takeF and _landF hold Beats' last frame.
        /// </summary>
        float _clearFor,_ang,_swept,_timeout,_takeF,_landF;
        bool _leave,_fish,_snack,_carryFish,_turning,_eatNext,_crying,_cryIn,_underNow;
        int _landNearTurn;        // land near: pacing and calling take turns
        BirdPerch _landOn;
        float _sideSign=1f;       // which side of the ship she dives on
        Then _then;               // what she does once off the perch
        string _once, _onceSound; // a one-shot clip and its sound
        float _onceStart;
        bool _onceIn;

        /// <summary>
        /// Reservoir sampling: the n-th matching perch replaces the pick with chance 1/n, so each
        /// Ok perch of that kind is equally likely. Example: the third match wins with chance 1/3.
        /// It returns null when none match.
        /// </summary>
        BirdPerch Find(PerchKind k){
            BirdPerch pick=null; int seen=0;
            foreach(var p in W.Perches){
                if(p.Kind!=k || !p.Ok) continue;
                seen++;
                if(UnityEngine.Random.Range(0,seen)==0) pick=p;
            }
            return pick;
        }

        /// <summary>
        /// Prefers Ok mast, bow and yard perches, falls back to any Ok perch, and returns null when
        /// there is none.
        /// </summary>
        BirdPerch PickHigh(){
            var list=new List<BirdPerch>();
            foreach(var p in W.Perches)
                if(p.Ok && (p.Kind==PerchKind.Mast || p.Kind==PerchKind.Bow || p.Kind==PerchKind.Yard))
                    list.Add(p);
            if(list.Count==0)
                foreach(var p in W.Perches) if(p.Ok) list.Add(p);
            return list.Count>0 ? list[UnityEngine.Random.Range(0,list.Count)] : null;
        }

        /// <summary>
        /// Checks run in priority order and the first to act returns. The order is: a lost perch, a
        /// GoTo request, land hidden for over 6 s, weather-driven moves, fish, snack and eat
        /// requests. After those come a running one-shot, facing the man, begging, hunkering,
        /// land-near behaviour and quiet poses.
        /// </summary>
        void PerchedTick(float dt){
            _since+=dt;
            if(_perch==null || !_perch.Ok) _leave=true;
            if(_leave){ StartSpring(Then.Leave,null); return; }
            if(_want!=null && _once==null){
                // The request is consumed even when it is dropped for naming her current perch or
                // a perch that is not Ok.
                var w=_want; _want=null;
                if(w!=_perch && w.Ok){ StartSpring(Then.Perch,w); return; } }
            if(W.HiddenLand && !W.Severe && _since>6f){ StartSpring(Then.Hover,null); return; }
            bool calm=!W.LandNear && !W.Severe;
            BirdPerch next=null;
            PerchKind k=_perch.Kind;
            if(_once==null){
                // Storms send her to a low perch. Land near sends her to the bow after 12 s. A low
                // perch in fair weather is left for a high one after 15 s. In calm weather she
                // relocates when the timer runs out.
                if(W.Severe && k!=PerchKind.Low) next=Find(PerchKind.Low);
                else if(W.LandNear && !W.Severe && k!=PerchKind.Bow && _since>12f) next=Find(PerchKind.Bow);
                else if(!W.Severe && k==PerchKind.Low && _since>15f) next=PickHigh();
                else if(calm && _now>=_relocAt){
                    // The timer is rescheduled even if the pick turns out to be the same perch.
                    _relocAt=_now+UnityEngine.Random.Range(900f,2400f);
                    next=PickHigh(); }
                if(next!=null && next!=_perch){ StartSpring(Then.Perch,next); return; }
                // The flags are cleared only when acted on, so a request made in severe weather
                // waits until it eases.
                if(_fish && !W.Severe){ _fish=false; StartSpring(Then.Fish,null); return; }
                if(_snack && !W.Severe){ _snack=false; StartSpring(Then.Snack,null); return; }
                if(_eatNext){ _eatNext=false; StartOnce(Eat,"Eat",null,0f); return; }
            }
            if(_once!=null){ OnceTick(); return; }
            FaceYou(dt);
            if(W.Begging && _now>=_begAt){
                _begAt=_now+UnityEngine.Random.Range(20f,35f);
                StartOnce(Brown,"Brown","bird_brown",BrownStart); return; }
            if(W.Severe){ SetState(Hunker); return; }
            if(W.LandNear){ LandNearTick(); return; }
            QuietTick();
        }

        /// <summary>
        /// One roll is split by weight. By day (sleep 0.4): below 0.4 is Sleep, below 0.64 Idle,
        /// below 0.85 Look, otherwise Preen. At night (0.85) the cut points become 0.91 and 0.9625.
        /// With StayAwake she never sleeps.
        /// </summary>
        void QuietTick(){
            if(_now<_holdUntil) return;
            float r=UnityEngine.Random.value;
            float sleep=W.StayAwake ? 0f : W.Night ? 0.85f : 0.4f;
            if(r<sleep){ SetState(Sleep);
                _holdUntil=_now+UnityEngine.Random.Range(60f,200f); return; }
            if(r<sleep+(1f-sleep)*0.4f){ SetState(Idle);
                _holdUntil=_now+UnityEngine.Random.Range(15f,40f); return; }
            if(r<sleep+(1f-sleep)*0.75f){ SetState(Look);
                _holdUntil=_now+UnityEngine.Random.Range(6f,14f); return; }
            StartOnce(Preen,"Preen",null,0f);
            _holdUntil=_now+6f;
        }

        /// <summary>
        /// The turn counter starts at 0, so she paces first. Even turns give a Call 60% of the
        /// time, otherwise a Brown.
        /// </summary>
        void LandNearTick(){
            if(_now<_holdUntil) return;
            _landNearTurn++;
            if(_landNearTurn%2==1){ SetState(Pace);
                _holdUntil=_now+UnityEngine.Random.Range(7f,14f); return; }
            if(UnityEngine.Random.value<0.6f) StartOnce(Call,"Call","bird_call",CallStart);
            else StartOnce(Brown,"Brown","bird_brown",BrownStart);
            _holdUntil=_now+UnityEngine.Random.Range(2f,5f);
        }

        // Turns on her perch to face the man when he is within a few metres.
        void FaceYou(float dt){
            if(_perch==null || !_perch.WithinReach || !W.PlayerAboard) return;
            Vector3 up=Root.up;
            Vector3 to=W.PlayerFeet-Root.position;
            to-=up*Vector3.Dot(to,up);
            float d=to.magnitude;
            if(d<0.4f || d>7f){ _turning=false; return; }
            float off=Vector3.SignedAngle(Root.forward,to,up);
            if(!_turning && Mathf.Abs(off)>30f) _turning=true;
            if(!_turning) return;
            Root.Rotate(up,Mathf.Clamp(off,-80f*dt,80f*dt),Space.World);
            if(Mathf.Abs(off)<5f) _turning=false;
        }

        /// <summary>
        /// name must match a controller state name, since OnceTick checks it with Entered. The 15 s
        /// timeout stops her sticking if the clip is never reached.
        /// </summary>
        void StartOnce(int state,string name,string sound,float delay){
            _once=name; _onceSound=sound; _onceStart=delay; _onceIn=false;
            _timeout=_now+15f;
            SetState(state);
        }
        /// <summary>
        /// Once the clip is entered, its sound is queued with its delay and State goes back to Idle
        /// so the controller returns after the clip. The one-shot ends when she is fully back in
        /// Idle.
        /// </summary>
        void OnceTick(){
            if(_now>_timeout){ _once=null; SetState(Idle); return; }
            if(!_onceIn){
                if(!Entered(_once)) return;
                _onceIn=true;
                if(_onceSound!=null) Sound(_onceSound,_onceStart);
                SetState(Idle);
                return;
            }
            if(In("Idle")) _once=null;
        }

        /// <summary>
        /// Any one-shot is dropped. The 6 s timeout lifts her off even if Spring never completes.
        /// </summary>
        void StartSpring(Then then,BirdPerch to){
            _then=then; _landOn=to;
            _mode=Mode.Springing; _once=null;
            _timeout=_now+6f;
            SetState(Spring);
        }
        void SpringingTick(float dt){
            var s=_p.anim.GetCurrentAnimatorStateInfo(0);
            if((s.IsName("Spring") && !_p.anim.IsInTransition(0) && s.normalizedTime>=1f)
               || _now>_timeout) OffThePerch();
        }
        // The flight body takes over with her chest where the perched one left it.
        void OffThePerch(){
            Vector3 fwd=_perch!=null ? Flat(Root.forward) : W.BoatBow;
            _yaw=Mathf.Atan2(fwd.x,fwd.z)*Mathf.Rad2Deg;
            _pitch=0f; _bank=0f;
            Vector3 chest=_p.chest.position;
            Quaternion turn=Quaternion.Euler(0f,_yaw,0f);
            Hang(W.FlightParent); Show(_f);
            Root.rotation=turn;
            Root.position=chest - turn*(_fTake*_size);
            _f.anim.Rebind(); _f.anim.Play("TakeOff",0,0f); _f.anim.Update(0f);
            SetState(Flap);
            _t=0f; _mode=Mode.Climbing;
        }
        /// <summary>
        /// Forward speed grows from 1.5 to 7 m/s over 1.3 s while the climb eases from 1.3 to 0.25
        /// m/s over 1.5 s, all on top of the boat's motion. Example: at 0.65 s, ahead is 4.25 and
        /// rise about 0.85. At 1.3 s the pending Then picks the next mode.
        /// </summary>
        void ClimbingTick(float dt){
            _t+=dt;
            float ahead=Mathf.Lerp(1.5f,7f,Mathf.Clamp01(_t/1.3f));
            float rise=Mathf.Lerp(1.3f,0.25f,Mathf.Clamp01(_t/1.5f));
            _vel=Quaternion.Euler(0f,_yaw,0f)*Vector3.forward*ahead + Vector3.up*rise;
            Root.position+=(_vel+W.BoatVelocity)*dt;
            if(_t<1.3f) return;
            _wingAt=_now+0.6f;
            switch(_then){
                case Then.Hover: _mode=Mode.ToHover; return;
                case Then.Fish:
                case Then.Snack:
                    _carryFish=_then==Then.Fish;
                    _sideSign=UnityEngine.Random.value<0.5f ? 1f : -1f;
                    _mode=Mode.ToDive; return;
                case Then.Leave: BeginCircle(); return;
                default:
                    if(_landOn==null || !_landOn.Ok) _landOn=PickHigh();
                    _landStage=0; _mode=Mode.ToLand; return;
            }
        }

        /// <summary>
        /// The wanted speed is min(maxSpeed, 0.5 + 1.1 × distance), so 5 m out gives 6 m/s and she
        /// slows on arrival. Velocity changes by at most 9 m/s each second. _vel is relative to the
        /// boat unless free is set.
        /// </summary>
        void Steer(Vector3 target,float maxSpeed,float dt,bool free=false){
            Vector3 d=target-Root.position;
            float k=d.magnitude;
            Vector3 rel = k>0.01f ? d/k*Mathf.Min(maxSpeed,0.5f+k*1.1f) : Vector3.zero;
            _vel=Vector3.MoveTowards(_vel,rel,9f*dt);
            Vector3 v = free ? _vel : _vel + W.BoatVelocity;
            Root.position += v*dt;
            Attitude(v,dt);
            Wings(v);
        }

        // Bank into the turn, pitch to the climb, and let the controller
        // play the wingbeats unless the speed says she should be gliding.
        void Attitude(Vector3 vel,float dt){
            float h=new Vector2(vel.x,vel.z).magnitude;
            float ty=h>1f ? Mathf.Atan2(vel.x,vel.z)*Mathf.Rad2Deg : _yaw;
            float dy=Mathf.Clamp(Mathf.DeltaAngle(_yaw,ty),-110f*dt,110f*dt);
            _yaw+=dy;
            _bank=Mathf.Lerp(_bank,Mathf.Clamp(dy/dt*0.4f,-38f,38f),dt*3f);
            _pitch=Mathf.Lerp(_pitch,
                   Mathf.Clamp(Mathf.Atan2(vel.y,Mathf.Max(h,2f))*Mathf.Rad2Deg,
                               -25f,28f),dt*3f);
            ApplyTurn();
        }
        // Yaw first, then pitch and bank in her own frame.
        void ApplyTurn(){
            Root.rotation=Quaternion.Euler(0f,_yaw,0f)
                         *Quaternion.Euler(-_pitch,0f,-_bank);
        }
        /// <summary>
        /// She flaps when climbing over 0.6 m/s, when slower than 7 m/s, or 30% of the time at
        /// random. Each choice is held 1.5 to 3.5 seconds.
        /// </summary>
        void Wings(Vector3 vel){
            if(_now<_wingAt) return;
            bool flap=vel.y>0.6f || vel.magnitude<7f || UnityEngine.Random.value<0.3f;
            SetState(flap?Flap:Glide);
            _wingAt=_now+UnityEngine.Random.Range(1.5f,3.5f);
        }

        // Where her root should be tau seconds before she sits: the point
        // that puts the flight clip's landing chest over the perched settle
        // chest, drawn back and up along the perch's heading.
        Vector3 LandPos(float tau){
            var perch=_landOn; Quaternion r=perch.Turn;
            Vector3 fwd=Flat(r*Vector3.forward);
            Vector3 p=perch.World + r*(_pSettle*_size) - r*(_fLand*_size);
            // A steep perch is come at from higher and closer in.
            float hEnd = perch.Steep ? 3.2f : 7f;
            float vEnd = perch.Steep ? 2.2f : 0.6f;
            return p + Vector3.up*(vEnd*tau*tau/3.2f) - fwd*(hEnd*tau*tau/3.2f);
        }
        /// <summary>
        /// Falls back to +z when the vector is nearly vertical or zero.
        /// </summary>
        static Vector3 Flat(Vector3 v){ v.y=0f;
            return v.sqrMagnitude>1e-6f ? v.normalized : Vector3.forward; }

        /// <summary>
        /// Stage 0 flies to the staging point and stage 1 to the descent start. Within 1.3 m she
        /// commits: the leftover miss is recorded, Land is crossfaded directly from its start, and
        /// LandingTick takes over.
        /// </summary>
        void ToLandTick(float dt){
            if(_want!=null){ _landOn=_want; _want=null; _landStage=0; }
            if(_landOn==null || !_landOn.Ok) _landOn=PickHigh();
            if(_landOn==null){ BeginCircle(); return; }

            Vector3 fwd=Flat(_landOn.Turn*Vector3.forward);
            Vector3 land=LandPos(LandT);
            if(_landStage==0){
                // First a staging point behind and above the start of the
                // descent; steep perches are reached from above.
                Vector3 staging=_landOn.Steep
                    ? land - fwd*2f + Vector3.up*5f
                    : land - fwd*7f + Vector3.up*4f;
                Steer(staging,13f,dt);
                if(Vector3.Distance(Root.position,staging)<3.5f) _landStage=1;
                return;
            }
            Steer(land,(_landOn.Steep?4f:7f)+1f,dt);
            if(Vector3.Distance(Root.position,land)<1.3f){
                _landLeft=LandT; _landOff=Root.position-land;
                _state=NoState; _f.anim.SetInteger("State",NoState);
                _f.anim.CrossFade("Land",0.1f,0,0f);
                _mode=Mode.Landing;
            }
        }

        /// <summary>
        /// u runs from 1 to 0, so the recorded miss fades as u squared; halfway in, only a quarter
        /// of it remains. The rotation eases by smoothstep from her last flight attitude to the
        /// perch's turn. At tau 0 the perched body takes over, playing Settle from its start, and
        /// holds 3 s.
        /// </summary>
        void LandingTick(float dt){
            // Her perch can go between her asking to land and our arriving
            // here; with none left there is nothing to finish the arc against.
            if(_landOn==null || !_landOn.Ok){ BeginCircle(); return; }
            // The miss she began the descent with fades out as she comes in.
            _landLeft=Mathf.Max(0f,_landLeft-dt);
            float tau=_landLeft,u=tau/LandT;
            Root.position=LandPos(tau) + _landOff*(u*u);
            var faceLand=Quaternion.Euler(0f,_yaw,0f)
                        *Quaternion.Euler(-_pitch,0f,-_bank);
            float k=1f-u; k=k*k*(3f-2f*k);
            Root.rotation=Quaternion.Slerp(faceLand,_landOn.Turn,k);
            if(tau>0f) return;
            _perch=_landOn;
            Hang(_perch.Parent);
            Show(_p);
            Root.localPosition=_perch.Local;
            Root.localRotation=_perch.LocalTurn;
            _p.anim.Rebind();
            _state=Idle; _p.anim.SetInteger("State",Idle);
            _p.anim.Play("Settle",0,0f);
            _p.anim.Update(0f);
            _since=0f; _holdUntil=_now+3f;
            _mode=Mode.Perched;
            W.Note("she lands on "+_perch.Name+" at "+_perch.Local.ToString("F1")+", "+
                   Vector3.Distance(_perch.World,W.PlayerFeet).ToString("F1")+" m from you.");
        }

        /// <summary>
        /// If the land is no longer hidden, she heads back to her old perch, or a high one.
        /// Otherwise she reaches the hover spot at up to 9 m/s and starts hovering within 3 m.
        /// </summary>
        void ToHoverTick(float dt){
            if(!W.HiddenLand){ // a clear bearing: carry on to the line
                _landOn=_perch!=null && _perch.Ok ? _perch : PickHigh();
                _landStage=0; _mode=Mode.ToLand; return; }
            Vector3 spot=W.HoverSpot;
            Steer(spot,9f,dt);
            if(Vector3.Distance(Root.position,spot)>3f) return;
            _mode=Mode.Hovering; _clearFor=0f; _crying=false;
            _holdUntil=_now+2f; _underNow=false;
            SetState(Hover);
            W.Note("the booby hangs over the bow, pointing at the land she can sense.");
        }

        /// <summary>
        /// True when the man is aboard, within LookDownWithin horizontally, and at least 1.2 m
        /// below her.
        /// </summary>
        bool PlayerUnder(){
            if(!W.PlayerAboard) return false;
            Vector3 off=Root.position-W.PlayerFeet;
            float above=off.y; off.y=0f;
            return off.magnitude<=W.LookDownWithin && above>=1.2f;
        }

        /// <summary>
        /// She is pulled toward the spot at 1.4 × offset, capped at 4 m/s; 2 m away gives 2.8 m/s.
        /// She turns at up to 70 degrees a second.
        /// </summary>
        void HoveringTick(float dt){
            Vector3 spot=W.HoverSpot;
            _vel=Vector3.ClampMagnitude((spot-Root.position)*1.4f,4f);
            Root.position+=(_vel+W.BoatVelocity)*dt;
            // With the man under her she looks at him; otherwise at the land.
            bool under=PlayerUnder();
            Vector3 told=under ? Flat(W.PlayerFeet-Root.position) : W.LandBearing;
            float want=Mathf.Atan2(told.x,told.z)*Mathf.Rad2Deg;
            _yaw+=Mathf.Clamp(Mathf.DeltaAngle(_yaw,want),-70f*dt,70f*dt);
            _pitch=Mathf.Lerp(_pitch,0f,dt*3f);
            _bank=Mathf.Lerp(_bank,0f,dt*3f);
            ApplyTurn();

            if(_crying){
                // One cry, then back to the quiet hover.
                string ci = _underNow ? "HoverDownCry" : "HoverCry";
                string ei = _underNow ? "HoverDown" : "Hover";
                if(!_cryIn){
                    // The sound goes with the clip once she has entered it.
                    if(Entered(ci)){ _cryIn=true;
                        Sound("bird_alarm",CryStart);
                        SetState(_underNow?HoverDown:Hover); }
                    else if(_now>_timeout) _crying=false;
                } else if(In(ei) || _now>_timeout){ _crying=false;
                    _holdUntil=_now+UnityEngine.Random.Range(20f,40f); }
            } else {
                _underNow=under;
                SetState(under?HoverDown:Hover);
                // With the land out of hiding for a while she goes back to a perch.
                if(!W.HiddenLand && !_leave){ _clearFor+=dt;
                                if(_clearFor>8f){ _landOn=_perch!=null && _perch.Ok ? _perch : PickHigh();
                                    _landStage=0; _mode=Mode.ToLand; return; } }
                else _clearFor=0f;

                if(_leave){ BeginCircle(); return; }
                // A cry starts only when she is fully in the quiet hover clip, with a 6 s timeout
                // for the whole cry.
                if(_now>=_holdUntil && In(under?"HoverDown":"Hover")){ _crying=true; _cryIn=false;
                    _timeout=_now+6f;
                    SetState(under?HoverDownCry:HoverCry); }
            }
        }
        /// <summary>
        /// The start point moves with the boat each tick. Once within 3 m she commits to a fixed
        /// straight line, mostly downward and partly ahead, at 14 m/s.
        /// </summary>
        void ToDiveTick(float dt){
            Vector3 start=DiveStart();
            Steer(start,12f,dt);
            if(Vector3.Distance(Root.position,start)>3f) return;
            Vector3 dir=(W.BoatBow*0.5f + Vector3.down*0.86f).normalized;
            _vel=dir*14f;
            SetState(Dive);
            _mode=Mode.Diving;
            _yaw=Mathf.Atan2(dir.x,dir.z)*Mathf.Rad2Deg;
        }

        /// <summary>
        /// HalfBeam + 10 m out on the _sideSign side, 3 m ahead, 14 m above the local sea.
        /// </summary>
        Vector3 DiveStart(){
            Vector3 bow=W.BoatBow, s=Vector3.Cross(Vector3.up,bow)*_sideSign;
            Vector3 at=W.BoatPos + s*(W.HalfBeam+10f) + bow*3f;
            at.y=W.SeaY(at)+14f;
            return at;
        }

        /// <summary>
        /// There is no steering in a dive, only the fixed velocity plus the boat's. The body turns
        /// toward its path, and 0.15 m above the sea counts as hitting the water.
        /// </summary>
        void DivingTick(float dt){
            Root.position+=(_vel+W.BoatVelocity)*dt;
            Root.rotation=Quaternion.Slerp(Root.rotation,
                          Quaternion.LookRotation(_vel.normalized,Vector3.up),dt*6f);
            if(Root.position.y>W.SeaY(Root.position)+0.15f) return;
            W.Splash(Root.position);
            // She simply disappears under the water for a moment.
            _f.go.SetActive(false);
            _t=0f; _mode=Mode.Under;
        }

        /// <summary>
        /// She stays hidden 0.8 s drifting with the boat, then reappears nose-up, facing the boat,
        /// in TakeOff. A snack counts at once and she heads to land; a fish is carried to the deck
        /// instead.
        /// </summary>
        void UnderTick(float dt){
            _t+=dt;
            Root.position+=W.BoatVelocity*dt;   // the boat moves under us
            if(_t<0.8f) return;
            // She breaks the water and climbs out, wings going from under her.
            _f.go.SetActive(true);
            _state=-1; _lastClip=0; // the hidden body ran headless meanwhile
            _pitch=20f; _bank=0f;
            Vector3 away=Flat(W.BoatPos-Root.position);
            _yaw=Mathf.Atan2(away.x,away.z)*Mathf.Rad2Deg;
            ApplyTurn();
            _f.anim.Rebind(); _f.anim.Play("TakeOff",0,0f);
            _f.anim.Update(0f);
            SetState(Flap);
            W.Splash(Root.position);
            _vel=Vector3.up*3f+away*2f; _wingAt=_now+3f;
            if(!_carryFish){
                W.Snacked();
                _landOn=_perch!=null && _perch.Ok ? _perch : PickHigh();
                _landStage=0; _mode=Mode.ToLand;
                return;
            }
            // She brings it aboard and drops it on the deck.
            W.PickDeckSpot();
            Carry(true);
            _mode=Mode.Carrying;
        }

        /// <summary>
        /// She aims 2.4 m above the deck spot and switches to Dropping within 1.6 m.
        /// </summary>
        void CarryingTick(float dt){
            Vector3 spot=W.DeckSpot + Vector3.up*2.4f;
            Steer(spot,8f,dt);
            if(Vector3.Distance(Root.position,spot)>1.6f) return;
            _t=0f; SetState(Hover); _mode=Mode.Dropping;
        }
        /// <summary>
        /// She holds over the spot for 0.8 s with the pull capped at 3 m/s. She then lets go, and a
        /// separate fish is spawned 0.9 m above the deck. _eatNext makes her eat once she is
        /// perched again.
        /// </summary>
        void DroppingTick(float dt){
            _t+=dt;
            Vector3 spot=W.DeckSpot + Vector3.up*2.4f;
            _vel=Vector3.ClampMagnitude((spot-Root.position)*1.4f,3f);
            Root.position+=(_vel+W.BoatVelocity)*dt;
            _pitch=Mathf.Lerp(_pitch,0f,dt*3f);
            _bank=Mathf.Lerp(_bank,0f,dt*3f);
            ApplyTurn();
            if(_t<0.8f) return;
            Carry(false);
            W.DropFish(W.DeckSpot+Vector3.up*0.9f);
            W.Note("the booby drops a fish on the deck.");
            _eatNext=true;
            _landOn=_perch!=null && _perch.Ok ? _perch : PickHigh();
            _landStage=0; _wingAt=_now+0.4f; _mode=Mode.ToLand;
        }

        // ---------------------------------------------------------- attach point

        GameObject _carry;
        int _lastClip; float _lastFrac;

        // The fish hangs from the jaw bone, its longest axis along the line
        // from the jaw to the beak tip, a quarter of its length ahead of it.
        void Carry(bool on){
            if(_carry!=null){ W.Remove(_carry); _carry=null; }
            if(!on || _f.jaw==null) return;
            _carry=W.FishLook();
            if(_carry==null) return;
            Vector3 tip=_f.hasTip ? _f.jaw.TransformPoint(_f.tip)
                                  : _f.jaw.position+Root.forward*0.12f;
            Vector3 along=(tip-_f.jaw.position).normalized;
            var mf=_carry.GetComponent<MeshFilter>();
            Bounds bounds=mf!=null && mf.sharedMesh!=null ? mf.sharedMesh.bounds
                                                          : new Bounds(Vector3.zero,Vector3.forward);
            Vector3 size=bounds.size;
            Vector3 axis=size.x>=size.y && size.x>=size.z ? Vector3.right
                       : size.y>=size.z ? Vector3.up : Vector3.forward;
            Vector3 sc=_carry.transform.lossyScale;
            Quaternion turn=Quaternion.FromToRotation(axis,along);
            _carry.transform.rotation=turn;
            _carry.transform.position=tip + along*(Vector3.Scale(size,sc).magnitude*0.25f)
                                     - turn*Vector3.Scale(bounds.center,sc);
            _carry.transform.SetParent(_f.jaw,true);
        }

        // The beak tip: the jaw-weighted vertex furthest from the jaw bone,
        // in the bone's own space.
        static void FindTip(Body b){
            if(b.jaw==null || b.smr==null || b.smr.sharedMesh==null
               || !b.smr.sharedMesh.isReadable) return;
            var mesh=b.smr.sharedMesh;
            int slot=Array.IndexOf(b.smr.bones,b.jaw);
            if(slot<0) return;
            var verts=mesh.vertices; var w=mesh.boneWeights;
            var bind=mesh.bindposes[slot];
            float best=-1f;
            for(int i=0;i<verts.Length && i<w.Length;i++){
                if(w[i].boneIndex0!=slot || w[i].weight0<0.9f) continue;
                Vector3 p=bind.MultiplyPoint3x4(verts[i]);
                float d=p.sqrMagnitude;
                if(d>best){ best=d; b.tip=p; b.hasTip=true; }
            }
        }

        /// <summary>
        /// From a perch the flight body is shown in Flap without matching the chest. The angle is
        /// measured with Atan2(z,x), matching the cos-on-x, sin-on-z goal in CirclingTick.
        /// </summary>
        void BeginCircle(){ _leave=false; Carry(false);
            if(_cur!=_f){ Hang(W.FlightParent); Show(_f); _f.anim.Rebind();
                _f.anim.Play("Flap",0,0f); _f.anim.Update(0f);
                SetState(Flap); }
            Vector3 c=Root.position-W.BoatPos;
            _ang=Mathf.Atan2(c.z,c.x); _swept=0f;
            _mode=Mode.Circling;
            _wingAt=_now+1f;
            W.Note("the booby leaves: once round the ship, and away.");
        }
        /// <summary>
        /// 0.36666667 rad/s makes a full turn in about 17.1 s on a 30 m circle, 17 m above the sea,
        /// chasing a goal that moves ahead of her. After 2π she hands over.
        /// </summary>
        void CirclingTick(float dt){
            float d=0.36666667f*dt;
            _ang+=d; _swept+=d;
            Vector3 goal=W.BoatPos + new Vector3(Mathf.Cos(_ang),0f,Mathf.Sin(_ang))*30f;
            goal.y=W.SeaY(goal)+17f;
            Steer(goal,13f,dt);
            if(_swept<2f*Mathf.PI) return;
            // Handed back to the ship: she drifts off with it.
            _vel+=W.BoatVelocity; _t=0f;
            // With land near she heads away from it.
            Vector3 outward = W.LandNear ? -W.LandBearing : Flat(_vel);
            _awayDir=Vector3.Slerp(Flat(_vel),outward,0.6f);
            _mode=Mode.Away;
        }
        /// <summary>
        /// She steers free toward a point 60 m ahead along the fixed direction and 4 m up. After 70
        /// s or 650 m from the boat she is Gone; Tick then stops, but the objects remain until
        /// Destroy.
        /// </summary>
        void AwayTick(float dt){
            _t+=dt;
            Steer(Root.position+_awayDir*60f+Vector3.up*4f,13f,dt,true);
            if(_t>70f || Vector3.Distance(Root.position,W.BoatPos)>650f){
                _mode=Mode.Gone; W.Note("the booby is out of sight.");
            }
        }
    }
}
