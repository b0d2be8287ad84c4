/*
 * Builds the Captain Tutorial stage's hierarchy in code and wires it into the stage's functions
 * component. A stage root is created with its CaptainTutorialStageFunctions. Each place, camera,
 * timeline, video and character is then made under that root, many of them inactive, and handed to
 * the functions component by field name through chained Set calls. The pinball section and the
 * hero fight are built by helpers that take objects made earlier, so the sales room, its camera,
 * the player's sales-room point, the captain and the post-fight dialogue must exist before those
 * calls. Finally, fifteen entry events are attached to the Stage, and three of them get listeners.
 */
using Cinemachine;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.Playables;
using UnityEngine.Video;

namespace Example
{
    /// <summary>
    /// Stage 2, the Captain Tutorial chapter: Lumi's room with the bed she wakes in, the obstacle course, the sales
    /// channel and its room, the pinball section, the hero fight's arena and the final cutscene's places, with the
    /// keyboard preset screen, the band and hug timelines, the videos, and the captain, shown again after his exit
    /// where the chapter's timelines bring him back: in the sales room and in the fight's arena. Entry 0 puts Lumi on
    /// her bed and starts the chapter's dialogue (a blank placeholder with the nodes the scene starts); entry 9 (the
    /// fight's reset) sets the fight up and starts it; entry 14 (its skip) goes on where its finish leaves off, in the
    /// ruins with the talk after it.
    /// </summary>
    public static class CaptainTutorialScene
    {
        public const string Name = "Captain tutorial";

        /// <summary>
        /// The parent of the functions component serves as the stage root: every node hangs under
        /// it, and its Stage component receives the entry events at the end.
        /// </summary>
        public static void Build(UnityEngine.SceneManagement.Scene scene)
        {
            var functions = StageScene.Root<CaptainTutorialStageFunctions>("CaptainTutorial", false);
            Transform root = functions.transform.parent;
            StageScene.Camera(root);

            // Each node named here is started by a StartDialogue built in this file:
            // CaptainTutorialStart by the chapter dialogue, AfterPinball by the pinball section's
            // post-sales dialogue, and AfterHeroFight by the dialogue in the fight's arena.
            YarnProgram program = DialogueData.Placeholder("CaptainTutorial", "CaptainTutorialStart", "AfterPinball", "AfterHeroFight");
            var dialogue = Ui.Node("ChapterDialogue", root).AddComponent<StartDialogue>();
            dialogue.yarnProgram = program;
            dialogue.startNode = "CaptainTutorialStart";

            // Lumi's room: shown when the stage initialises.
            GameObject lumiRoom = Off("LumiRoom", root);
            // The wall is kept as a Transform because its GameObject is handed to the functions
            // component as lumiRoomWall.
            Transform wall = Ui.Node("Wall", lumiRoom.transform).transform;
            Ui.Node("WallParticles", wall, typeof(ParticleSystem));
            // The floor gets a 20 by 1 collider and a Platform, so it is solid ground in Lumi's
            // room. The same object is passed on as lumiRoomFloor.
            var floor = Ui.Node("Floor", lumiRoom.transform, typeof(BoxCollider2D), typeof(Platform));
            floor.GetComponent<BoxCollider2D>().size = new Vector2(20f, 1f);

            // The captain starts inactive. Only the AwakeActivators on the sales room and the
            // fight's arena set him active again.
            var captain = Off("CaptainTutorial", root);
            var captainSprite = Ui.Node("Sprite", captain.transform, typeof(SpriteRenderer));
            // The AnimationSystem drives the Animator added here and the child's SpriteRenderer.
            // The same look is given to his DialogueCharacter, so dialogue can animate him.
            var captainLook = captain.AddComponent<AnimationSystem>()
                .Set("_animator", captain.AddComponent<Animator>())
                .Set("_spriteRenderers", new[] { captainSprite.GetComponent<SpriteRenderer>() });
            // The controller is built from a name and the twelve animation names listed, from idle
            // through throwStarRight.
            captain.GetComponent<Animator>().runtimeAnimatorController =
                new RuntimeAnimatorController("Captain", new[] { "idle", "laugh", "jump", "punch_overshoot", "laugh_fly", "fly", "flyLeft",
                    "flyRight", "prepareThrowStarLeft", "prepareThrowStarRight", "throwStarLeft", "throwStarRight" });
            Ui.Node("Body", captain.transform, typeof(BoxCollider2D));
            DialogueCharacter captainCharacter = Character(captain, "CaptainTutorial", captainLook);
            // The captain's talk sound is a silent clip 0.1 seconds long.
            captainCharacter.talkSound = Clips.Silent("CaptainTalk", 0.1f);

            // The course, the sales channel with its price panel, and the sales room.
            GameObject obstacleCourse = Off("ObstacleCourse", root);
            GameObject salesChannel = Off("SalesChannel", root);
            GameObject salesRoom = Off("SalesChannelRoom", root);
            GameObject hatPricePanel = Off("HatPricePanel", salesRoom.transform);
            // Five price texts sit under the inactive price panel, spaced 2 units apart on x:
            // HatPrice0 at 0 and HatPrice4 at 8.
            var hatPriceTexts = new GameObject[5];
            for (int i = 0; i < hatPriceTexts.Length; i++)
            {
                hatPriceTexts[i] = Off("HatPrice" + i, hatPricePanel.transform);
                hatPriceTexts[i].transform.localPosition = new Vector3(i * 2f, 0f, 0f);
            }

            // Only the demonstration camera gets a tracked dolly body. The other virtual cameras
            // keep their defaults.
            var demonstrationCamera = Vcam("SalesChannelDemonstrationCamera", salesChannel.transform);
            demonstrationCamera.AddCinemachineComponent<CinemachineTrackedDolly>();
            CinemachineVirtualCamera salesRoomCamera = Vcam("SalesChannelRoomCamera", salesRoom.transform);
            CinemachineVirtualCamera pinballCamera = Vcam("PinballCamera", root);
            // This one point is shared by the functions component and the pinball section, so both
            // place Lumi at the same spot, (-2, 0, 0) in the sales room.
            Transform salesRoomPlayerPos = Point("SalesRoomLumi", salesRoom.transform, new Vector3(-2f, 0f, 0f));

            // The fight component is added to an object that is already inactive, so its arena
            // stays hidden until something activates it.
            var fight = Off("HeroFight", root).AddComponent<CaptainTutorialFight>();
            // Back after his exit, as the chapter's timelines show him: in the sales room and in the fight's arena.
            foreach (GameObject place in new[] { salesRoom, fight.gameObject })
            {
                // The activator fires on enable. Each time the sales room or the arena becomes
                // active, it sets the captured captain active.
                var showCaptain = place.AddComponent<AwakeActivator>();
                showCaptain.activationEvent = AwakeActivator.ActivationEvent.onEnable;
                showCaptain.onAwake.AddListener(() => captain.SetActive(true));
            }
            // The post-fight dialogue lives in the arena, starts at AfterHeroFight, goes to the
            // hero fight's builder, and is also run by entry 14.
            StartDialogue afterFight = StageNodes.Dialogue("PostFightDialogue", fight.transform, program, "AfterHeroFight");
            Transform lumiFightPos = Point("LumiFightPos", fight.transform, new Vector3(-4f, 0f, 0f));
            // The teleport's default data moves the captain to the fight spot at (4, 0, 0) in the
            // arena, facing Lumi's point at (-4, 0, 0).
            var ctFightPos = Ui.Node("CaptainFightPos", fight.transform).AddComponent<TeleportObject>();
            ctFightPos.defaultData = new TeleportObject.Data { targetToTeleport = captain.transform, teleportPos = Point("CaptainFightSpot", fight.transform, new Vector3(4f, 0f, 0f)) };

            // The ruins start inactive and are shared between the functions component and the hero
            // fight's builder.
            Transform ruins = Off("Ruins", root).transform;
            var creditsScreen = Off("CreditsScreen", root);
            var credits = Ui.Node("Credits", creditsScreen.transform, typeof(RectTransform), typeof(CanvasGroup)).AddComponent<CreditsScreen>();
            // The credits content is 800 by 1200, scrolled at 100 per second by the CreditsScreen,
            // whose fields are set next.
            var creditsContent = Ui.Node("Content", credits.transform, typeof(RectTransform)).GetComponent<RectTransform>();
            creditsContent.sizeDelta = new Vector2(800f, 1200f);
            credits.Set("scrollableContent", creditsContent).Set("canvasGroup", credits.GetComponent<CanvasGroup>()).Set("scrollSpeedPerSecond", 100f);

            // The second band timeline is kept in a local because its child holds the theme's
            // AudioSource, a silent clip of 120 seconds.
            PlayableDirector bandTimeline2 = Timeline("CTBandTimeline2", root, 6.4);
            Ui.Node("Music", bandTimeline2.transform).AddComponent<AudioSource>().clip = Clips.Silent("CaptainTutorialTheme", 120f);
            // The 0.7-second hug finish timeline carries a LumiAfterHug point as its child.
            PlayableDirector hugFinish = Timeline("HugFinishTimeline", root, 0.7);
            Point("LumiAfterHug", hugFinish.transform, new Vector3(-1f, 0f, 0f));

            // Each string must match a field of CaptainTutorialStageFunctions exactly, underscore
            // or not. For example, _captainTutorial receives the DialogueCharacter while
            // captainTutorial receives the captain's Transform. BurningMan's character has no
            // look, and _virtualCameras gets an empty array.
            functions
                .Set("_startDialogue", dialogue)
                .Set("_playerCommands", Ui.Node("PlayerCommands", root).AddComponent<PlayerCommands>())
                .Set("_objectsToTurnOnWhenInitialized", new[] { lumiRoom })
                .Set("_aboveBedPoint", Point("AboveBed", lumiRoom.transform, new Vector3(-3f, 1f, 0f)))
                .Set("_captainTutorial", captainCharacter)
                .Set("captainTutorial", captain.transform)
                .Set("burningManDialogueCharacter", Character(Ui.Node("BurningMan", fight.transform), "BurningMan", null))
                .Set("_creditsScreen", creditsScreen)
                .Set("_creditsScreenMoveableObject", credits.transform)
                .Set("_lumiRoom", lumiRoom)
                .Set("lumiRoomConfetti", Off("Confetti", lumiRoom.transform))
                .Set("lumiRoomExplosion", Off("Explosion", lumiRoom.transform))
                .Set("lumiRoomCTEntrancePosition", Point("CaptainEntrance", lumiRoom.transform, new Vector3(3f, 0f, 0f)).gameObject)
                .Set("lumiRoomDoor", Ui.Node("Door", lumiRoom.transform))
                .Set("lumiRoomDoorBlownUp", Off("DoorBlownUp", lumiRoom.transform))
                .Set("lumiRoomWall", wall.gameObject)
                .Set("lumiRoomWallDust", Off("WallDust", lumiRoom.transform))
                .Set("lumiRoomFloor", floor)
                .Set("_obstacleCourse", obstacleCourse)
                .Set("obstacleCourseRope", Off("Rope", obstacleCourse.transform).transform)
                .Set("_obstacleCourseEntranceTimeline", Timeline("ObstacleCourseEntrance", obstacleCourse.transform, 2))
                .Set("obstacleCourseTransitionCamera", Vcam("ObstacleCourseTransitionCamera", obstacleCourse.transform))
                .Set("_ctBandTimeline1", Timeline("CTBandTimeline1", root, 6.4))
                .Set("_ctBandTimeline2", bandTimeline2)
                .Set("ctBandHider1", Ui.Node("BandHider1", root))
                .Set("_salesChannel", salesChannel)
                .Set("salesChannelFakeUI", Ui.Node("FakeChannelUI", salesChannel.transform))
                .Set("pinballMachine", Off("PinballMachine", salesChannel.transform))
                .Set("_salesChannelTutorialHatCamera", Vcam("TutorialHatCamera", salesChannel.transform))
                .Set("_salesChannelDemonstrationCamera", demonstrationCamera)
                .Set("_salesChannelRoom", salesRoom)
                .Set("_salesChannelRoomCamera", salesRoomCamera)
                .Set("_salesChannelRoomPriceCamera", Vcam("PriceCamera", salesRoom.transform))
                .Set("_salesChannelRoomCTPos", Point("SalesRoomCaptain", salesRoom.transform, new Vector3(2f, 0f, 0f)))
                .Set("_salesChannelRoomPlayerPos", salesRoomPlayerPos)
                .Set("hatPricePanel", hatPricePanel)
                .Set("hatPriceTexts", hatPriceTexts)
                .Set("_pinballVcam", pinballCamera)
                .Set("_pinballSectionManager", Pinball(root, pinballCamera, salesRoomCamera, salesRoom, salesRoomPlayerPos, program))
                .Set("_heroFight", HeroFightScene.Build(fight, functions, captain.transform, ruins, afterFight))
                .Set("_heroFightCamera", Vcam("HeroFightCamera", fight.transform))
                .Set("lumiFightPos", lumiFightPos)
                .Set("ctFightPos", ctFightPos)
                .Set("_virtualCameras", new GameObject[0])
                .Set("lumiFinalPos", Point("LumiFinal", root, new Vector3(-2f, 0f, 0f)))
                .Set("ctFinalPos", Point("CaptainFinal", root, new Vector3(2f, 0f, 0f)))
                .Set("ruins", ruins)
                .Set("jumpAnimationCurve", AnimationCurve.EaseInOut(0, 0, 1, 1))
                .Set("hugTimeline", Timeline("HugTimeline", root, 2))
                .Set("hugFinishTimeline", hugFinish)
                .Set("photo", Off("Photo", root).transform)
                .Set("rightScreenCollider", Ui.Node("RightScreenEdge", root, typeof(BoxCollider2D)).transform)
                .Set("transformationTimeline", Timeline("TransformationTimeline", root, 3))
                .Set("playRotatingHatVideo", Video("RotatingHatVideo", salesChannel.transform, 2))
                .Set("playVideo", Video("CommercialVideo", salesChannel.transform, 4))
                .Set("surpriseCreditsMusic", Clips.Silent("SurpriseCredits", 30f))
                .Set("transformationMusic", Clips.Silent("Transformation", 30f))
                .Set("_ashmedaiKeybindingScreen", KeybindingScreen(root));
            Clips.FillUnset(functions);

            // Entry 0: Lumi asleep on her bed, then the chapter's dialogue. Entry 9: the fight set up again and started.
            // Entry 14: the arena, Lumi and the Captain at their final places, and the talk after the fight.
            UnityEvent[] entries = StageNodes.Entries(15);
            entries[0].AddListener(functions.PositionPlayerOnBed);
            entries[0].AddListener(dialogue.RunDialogue);
            entries[9].AddListener(functions.SetupPreheroFight);
            entries[9].AddListener(fight.StartFight);
            // The arena is activated before the positions are set. Its on-enable activator can
            // then bring the captain back before PlaceLumiAndCtAtFinalCutscenePos and the
            // AfterHeroFight talk.
            entries[14].AddListener(() => fight.gameObject.SetActive(true));
            entries[14].AddListener(functions.PlaceLumiAndCtAtFinalCutscenePos);
            entries[14].AddListener(afterFight.RunDialogue);
            // The entries take effect only once this array is assigned to the stage root's Stage.
            root.GetComponent<Stage>().onStageStartedEntryIndex = entries;
        }

        /// <summary>
        /// The node is deactivated before it is returned, so any component the caller adds sits on
        /// an inactive object.
        /// </summary>
        static GameObject Off(string name, Transform parent)
        {
            var go = Ui.Node(name, parent);
            go.SetActive(false);
            return go;
        }

        /// <summary>
        /// The position is local, so each point moves with its parent place, such as the sales room
        /// or the arena.
        /// </summary>
        static Transform Point(string name, Transform parent, Vector3 localPosition)
        {
            Transform point = Ui.Node(name, parent).transform;
            point.localPosition = localPosition;
            return point;
        }

        /// <summary>
        /// Virtual cameras start inactive, on the inactive node that Off makes.
        /// </summary>
        static CinemachineVirtualCamera Vcam(string name, Transform parent) => Off(name, parent).AddComponent<CinemachineVirtualCamera>();

        /// <summary>
        /// Each timeline's director gets a placeholder asset of the given length, on an inactive
        /// node. For example, HugTimeline lasts 2 seconds.
        /// </summary>
        static PlayableDirector Timeline(string name, Transform parent, double seconds)
        {
            var director = Off(name, parent).AddComponent<PlayableDirector>();
            director.playableAsset = Timelines.Placeholder(name, seconds);
            return director;
        }

        /// <summary>
        /// Characters get an empty sprite data array. The look may be null, as for BurningMan.
        /// </summary>
        static DialogueCharacter Character(GameObject go, string setName, AnimationSystem look)
        {
            var character = go.AddComponent<DialogueCharacter>();
            character.setName = setName;
            character.spritesData = new DialogueCharacter.DialogueCharacterData[0];
            character.characterAnimationSystem = look;
            return character;
        }

        /// <summary>
        /// Videos are built on an active node, unlike timelines and cameras. The clip takes its
        /// name and its length in seconds from the caller, such as 2 for the rotating hat.
        /// </summary>
        internal static PlayVideo Video(string name, Transform parent, double seconds)
        {
            var video = Ui.Node(name, parent).AddComponent<PlayVideo>();
            video.videoClip = new VideoClip(name, seconds, 25, 1);
            return video;
        }

        /// <summary>The screen offering the two keyboard presets, over the player's input actions.</summary>
        static AshmedaiKeybindingScreen KeybindingScreen(Transform root)
        {
            // The input actions come from the first SaveManager found in the loaded scenes, so one
            // must already exist when this runs.
            InputActionAsset actions = Object.FindObjectOfType<SaveManager>().playerInputActionAsset;
            // Actions are looked up in that asset by name, and each reference wraps the found
            // action.
            InputActionReference Reference(string action) => InputActionReference.Create(actions.FindAction(action));

            UIFadeable fadeable = Ui.Fadeable("KeyboardPresetScreen", root);
            var screen = fadeable.gameObject.AddComponent<AshmedaiKeybindingScreen>();
            // The four direction references all point at the single Move action.
            screen.upInputRef = screen.downInputRef = screen.leftInputRef = screen.rightInputRef = Reference("Move");
            screen.jumpInputRef = Reference("Jump");
            screen.dashInputRef = Reference("Dash");
            screen.starInputRef = Reference("StarAbility");
            screen.interactInputRef = Reference("Interact");
            // The choice listener is created disabled, so its move and confirm events reach the
            // preset list only after it is enabled.
            screen._choiceInputEventListener = Ui.Node("ChoiceInput", fadeable.transform).AddComponent<InputEventListener>();
            screen._choiceInputEventListener.enabled = false;

            // The Arrows button is created before WASD and listed first in the menu. Each button
            // calls the matching preset choice on the screen.
            var arrows = Ui.Button("Arrows", fadeable.transform, "Arrows");
            arrows.onActivate.AddListener(screen.ChooseArrows);
            var wasd = Ui.Button("WASD", fadeable.transform, "WASD");
            wasd.onActivate.AddListener(screen.ChooseWASD);
            MenuList list = Ui.MenuList("Presets", fadeable.transform, arrows, wasd);
            screen._choiceInputEventListener.onUIProceed.AddListener(list.HandleConfirmSelectInput);
            screen._choiceInputEventListener.onUIMoveDown.AddListener(list.HandleDownInput);
            screen._choiceInputEventListener.onUIMoveUp.AddListener(list.HandleUpInput);
            return screen;
        }

        /// <summary>The pinball section: its camera, spawn, moving targets and high striker gate, ending in the sales room with its dialogue.</summary>
        static PinballSectionManager Pinball(Transform root, CinemachineVirtualCamera camera, CinemachineVirtualCamera salesRoomCamera,
            GameObject salesRoom, Transform salesRoomPlayerPos, YarnProgram program)
        {
            // The pinball area starts inactive and is activated by the onStartedPlaying event.
            var pinball = Ui.Node("PinballSection", root).AddComponent<PinballSectionManager>();
            pinball.pinballMachine = Off("PinballArea", pinball.transform);
            pinball.onStartedPlaying.AddListener(() => pinball.pinballMachine.SetActive(true));
            pinball.highStrikerGate = Point("HighStrikerGate", pinball.transform, new Vector3(0f, 6f, 0f));
            pinball.pinballSpawnPosition = Point("PinballSpawn", pinball.transform, new Vector3(0f, -4f, 0f));
            // The spawn command points at the same PinballSpawn point stored as
            // pinballSpawnPosition, 4 units below the section's origin.
            pinball.spawnPosition = Ui.Node("PinballSpawnPoint", pinball.transform).AddComponent<SetSpawnPointCommand>();
            pinball.spawnPosition.spawnPoint = pinball.pinballSpawnPosition;
            pinball.virtualCamera = camera;
            pinball.salesRoomVirtualCamera = salesRoomCamera;
            pinball.salesRoom = salesRoom;
            pinball.salesRoomPlayerPosition = salesRoomPlayerPos;
            pinball.background = Point("PinballBackground", pinball.transform, Vector3.zero);
            // After the pinball section, dialogue resumes at AfterPinball from the chapter's
            // shared program.
            pinball._postSalesDialogue = Ui.Node("AfterPinballDialogue", pinball.transform).AddComponent<StartDialogue>();
            pinball._postSalesDialogue.yarnProgram = program;
            pinball._postSalesDialogue.startNode = "AfterPinball";
            pinball.gateVortexSFX = Clips.Silent("GateVortex", 2f);
            // PinballScene.Build runs last, after every field of the manager has been set.
            PinballScene.Build(pinball);
            return pinball;
        }
    }
}
