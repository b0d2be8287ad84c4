/*
 * Plays a scripted story cutscene driven by Yarn dialogue commands. SetupCutscene parks the
 * player, swaps its animators and dialogue sprites for a younger look, registers each scene method
 * as a command on the parent Stage, and then starts the dialogue. Each handler receives an
 * onComplete callback and calls it once its fades, tweens or coroutines end, so the dialogue waits
 * for the scene to play out. Scenes advance from sneak-out to vortex, bedroom montage and coin
 * collection by toggling scene GameObjects and fading the screen. RunCharacterTo and
 * JumpCharacterTo build DOTween motions and return YieldInstructions that coroutines can wait on.
 */
using System;
using System.Collections;
using Cinemachine;
using DG.Tweening;
using UnityEngine;
using Yarn.Unity;
using Zenject;

/// <summary>
/// _player, _screenEffectsManager, _audioManager, _storyModeManager, _jumpSFX and _landSFX are not
/// declared in this class and come from StageFunctions.
/// </summary>
public class LumiOfelia2ndCutscene : StageFunctions
{
	[SerializeField] private StartDialogue _cutsceneDialogue;
	[SerializeField] private Transform _ofelia;
	[SerializeField] private Transform _mrTutorial;
	[SerializeField] private AnimationCurve _jumpCurve;

	[SerializeField] private RuntimeAnimatorController _youngLumiAnimator;
	[SerializeField] private RuntimeAnimatorController _youngLumiClownNoseAnimator;
	/// <summary>
	/// Swapped in by SetupCutscene; the player's own set is saved first so RestoreLumiSprites can
	/// put it back.
	/// </summary>
	[SerializeField] private DialogueCharacter.DialogueCharacterData[] _youngLumiDialogueSprites;

	[Header("Scenes")]
	[SerializeField] private GameObject sneakOutScene;
	[SerializeField] private GameObject vortexScene;
	[SerializeField] private GameObject lumiRoomScene;
	[SerializeField] private GameObject coinCollectionScene;

	[Header("Sneak scene")]
	[SerializeField] private Transform _sneakLumiSpawnPoint;
	[SerializeField] private Transform _sneakLumiMovePoint;
	[SerializeField] private Transform _sneakOfeliaSpawnPoint;
	[SerializeField] private Transform _sneakOfeliaMovePoint;

	[Header("Vortex scene")]
	[SerializeField] private Transform vortexJumpStartPoint;
	/// <summary>
	/// Each entry is one hop, played in array order by JumpCharacterTo.
	/// </summary>
	[SerializeField] private JumpInfo[] _vortexLumiJumpPath;
	[SerializeField] private JumpInfo[] _vortexOfeliaJumpPath;
	[SerializeField] private Transform _vortexCenter;

	[Header("Lumi room scene")]
	[SerializeField] private CinemachineVirtualCamera _lumiRoomVcam;

	[SerializeField] private Animator _doorAnimator;
	[SerializeField] private Transform _pointAboveBed;
	[SerializeField] private SpriteRenderer _lumiRoomBlack;
	[SerializeField] private SpriteRenderer _lumiRoomNight;
	
	/// <summary>
	/// Indexes 0 to 3 are switched on during the montage, so the array needs at least four entries.
	/// </summary>
	[SerializeField] private GameObject[] _roomToys;
	/// <summary>
	/// The montage uses exactly indexes 0 and 1.
	/// </summary>
	[SerializeField] private GameObject[] _fires;
	[SerializeField] private GameObject _waterStream;
	[SerializeField] private Animator _mrTutorialAnimator;

	[SerializeField] private Transform _dogSleepPoint;
	[SerializeField] private AnimationSystem _dogAnimationSystem;

	[SerializeField] private GameObject _explosion;
	
	[Header("Coin scene")]
	[SerializeField] private Transform[] _coinSceneLumiPoints;
	/// <summary>
	/// Index 0 serves coin case 0 and index 1 serves case 1, paired with _rockSpawnerPoints by
	/// index.
	/// </summary>
	[SerializeField] private SpriteRenderer[] _rockSpawnerRenderers;
	[SerializeField] private Transform[] _rockSpawnerPoints;
	[SerializeField] private Transform _coinPrefab;
	[SerializeField] private Transform _coinThatGetsDestroyedOnCollisionPrefab;
	[SerializeField] private AnimationCurve _coinAnimationCurve;
	[SerializeField] private CinemachineVirtualCamera _coinScenePanCamera;
	[SerializeField] private GameObject _photoOnFloor;
	
	[Header( "SFX" )]
	[SerializeField] private AudioClip _doorKnockSFX;
	[SerializeField] private AudioClip _doorOpenSFX;
	[SerializeField] private AudioClip _funnySound;
	[SerializeField] private AudioClip _coinSpawnStartSFX;
	[SerializeField] private AudioClip _coinSpawnFlySFX;
	[SerializeField] private AudioClip _footstepsSFX;

	[Header( "Music" )]
	[SerializeField] private AudioClip _undergroundMusic;

	/// <summary>
	/// Coins are created through the container so that the prefab instances receive their injected
	/// dependencies.
	/// </summary>
	[Inject] private DiContainer _diContainer;

	public UnityEngine.Events.UnityEvent onCutsceneComplete;

	/// <summary>
	/// These three stay null until SetupCutscene runs; RestoreLumiSprites checks
	/// _lumiOriginalAnimator to detect that.
	/// </summary>
	private RuntimeAnimatorController _lumiOriginalAnimator;
	private DialogueCharacter.DialogueCharacterData[] _lumiOriginalDialogueSprites;
	private AnimationSystem.AnimationReference[] _lumiOriginalAnimationReferences;
	
	/// <summary>
	/// Captured once in SetupCutscene, before the montage moves Mr Tutorial, so every
	/// ResetMrTutorialAtDoor returns him to the same spot.
	/// </summary>
	private Vector3 _mrTutorialDoorPos;
	
	#region Prologue
	
	/// <summary>
	/// Does nothing; all setup waits for SetupCutscene to be called.
	/// </summary>
	public override IEnumerator InitializeStage( int entryIndex )
	{
		yield break;
	}

	/// <summary>
	/// Must run before any dialogue command. The door position is read first, before anything
	/// moves. The player is made kinematic, stopped and moved to (0, 100, 0) so physics cannot pull
	/// it away while it waits for the first scene. The original visuals are saved before they are
	/// replaced. Commands are registered before Run so that the first dialogue line can already
	/// invoke them.
	/// </summary>
	public void SetupCutscene()
	{
		_mrTutorialDoorPos = _mrTutorial.transform.position;
		
		_player.rigidbody.isKinematic    = true;
		_player.rigidbody.velocity       = Vector2.zero;
		_player.transform.position       = new Vector3( 0, 100, 0 );
		_player.transform.eulerAngles    = Vector3.zero;

		_lumiOriginalAnimator        = _player.animationSystem.animator.runtimeAnimatorController;
		_lumiOriginalDialogueSprites = _player.entity.properties.GetObjectOfType<DialogueCharacter>().spritesData;
		_lumiOriginalAnimationReferences = _player.animationSystem.GetCurrentAnimationReferences();
		
		// Clears the current animation references; the saved copy is restored later by
		// RestoreLumiSprites.
		_player.animationSystem.ReplaceAnimationReferences( null );
		_player.animationSystem.animator.runtimeAnimatorController = _youngLumiAnimator;
		// Assumes the first child of the animator's transform carries its own Animator, which gets
		// the clown-nose variant.
		_player.animationSystem.animator.transform.GetChild( 0 ).GetComponent<Animator>().runtimeAnimatorController =
			_youngLumiClownNoseAnimator;
		_player.entity.properties.GetObjectOfType<DialogueCharacter>().ReplaceSpriteData( _youngLumiDialogueSprites );
		// Stops the main camera from following the player, so each scene's own camera framing
		// stays in control.
		Camera.main!.GetComponent<CameraController>().RemoveCameraTarget( _player.transform );

		var stage = GetComponentInParent<Stage>();
		stage.AddYarnCommand( "SneakOutScene", SneakOutScene );
		stage.AddYarnCommand( "SneakOutScene_Exit", SneakOutScene_Exit );
		stage.AddYarnCommand( "TransitionToVortex", TransitionToVortex );
		stage.AddYarnCommand( "OfeliaEnterVortex", OfeliaEnterVortex );
		stage.AddYarnCommand( "SceneFadeOut", SceneFadeOut );
		stage.AddYarnCommand( "TransitionToLumiRoom", TransitionToLumiRoom );
		stage.AddYarnCommand( "MrTutorialExit", MrTutorialExit );
		stage.AddYarnCommand( "LumiRoomMontage", LumiRoomMontage );
		stage.AddYarnCommand( "CoinScene", CoinScene );
		stage.AddYarnCommand( "CoinsSpawn", CoinsSpawn );
		stage.AddYarnCommand( "ExitCutscene", ExitCutscene );
		// With a parameter, the parameter sets the flip; with none, the current flip is toggled.
		stage.AddYarnCommand( "FlipOfelia", delegate( string[] parameters )
		{
			var renderer = _ofelia.GetComponentInChildren<SpriteRenderer>();

			// Manual flip if parameters were given
			if ( parameters?.Length > 0 )
			{
				// bool.Parse accepts only "true" or "false" (case-insensitive) and throws
				// FormatException for anything else.
				var targetFlip         = bool.Parse( parameters[0] );
				renderer.flipX = targetFlip;
				return;
			}

			// Auto-flip if no parameters were given
			renderer.flipX = !renderer.flipX;
		} );

		Run();
	}
	#endregion

	/// <summary>
	/// Completes the dialogue command at once and starts a 2 s fade to black. While the fade runs,
	/// input and animation control are locked and the player holds "lookAtPhoto". When the fade
	/// ends, the current stage data is set to stage index 8, entry 0 and loaded.
	/// </summary>
	private void ExitCutscene( Action complete )
	{
		_screenEffectsManager.FadeIn( Color.black, 2f, 0, delegate
		{
			var data = _storyModeManager.currentStageData;

			data.stageIndex = 8;
			data.entryIndex = 0;
			_storyModeManager.LoadStage( data );
		} );
		
		complete();
		_player.inputEnabled = false;
		_player.canSetAnimations = false;
		_player.animationSystem.SetAnimationByName( "lookAtPhoto" );
	}
	
	/// <summary>
	/// Does nothing if SetupCutscene has not run, because the saved animator would still be null.
	/// </summary>
	public void RestoreLumiSprites()
	{
		if ( _lumiOriginalAnimator != null )
		{
			_player.animationSystem.animator.runtimeAnimatorController = _lumiOriginalAnimator;
			_player.entity.properties.GetObjectOfType<DialogueCharacter>().ReplaceSpriteData(
				_lumiOriginalDialogueSprites
			);
			_player.animationSystem.ReplaceAnimationReferences( _lumiOriginalAnimationReferences );
		}
	}

	public void Run() { _cutsceneDialogue.RunDialogue(); }

	#region Cutscene Scenes

	/// <summary>
	/// Puts the player at the sneak spawn, then starts two runs: the player runs for 2 s after a
	/// 0.2 s delay, and Ofelia runs for 3 s with reversed facing. The command completes when the 3
	/// s fade ends, not when the runs end.
	/// </summary>
	private void SneakOutScene( string[] parameters, Action onComplete )
	{
		_player.transform.position = _sneakLumiSpawnPoint.position;
		_player.canSetAnimations   = false;
		_player.animationSystem.SetAnimationByName( "sleep" );
		_player.spriteRenderer.flipX           = !_player.spriteRenderer.flipX;
		// The player's first child sprite copies the parent flip so both layers face the same way.
		_player.spriteRenderer.transform.GetChild( 0 ).GetComponent<SpriteRenderer>().flipX =
			_player.spriteRenderer.flipX;
		_player.rigidbody.velocity    = Vector2.zero;
		_player.transform.eulerAngles = Vector3.zero;

		RunCharacterTo( _player.transform,
		                _player.spriteRenderer,
		                _sneakLumiMovePoint.position.x,
		                false,
		                2,
		                0.2f,
		                "Run",
		                "stand",
		                Ease.Linear );

		_ofelia.gameObject.SetActive( true );
		_ofelia.transform.position = _sneakOfeliaSpawnPoint.position;
		RunCharacterTo( _ofelia,
		                _ofelia.GetComponentInChildren<SpriteRenderer>(),
		                _sneakOfeliaMovePoint.position.x,
		                true,
		                3,
		                0f,
		                "run",
		                "stand",
		                Ease.Linear );
		
		// The fade colour is first set to opaque black so that FadeOut reveals the scene starting
		// from a black screen.
		_screenEffectsManager.SetFadeColor( new( 0, 0, 0, 1 ) );
		_screenEffectsManager.FadeOut( Color.black, 3, 0, () => { onComplete(); } );
	}

	/// <summary>
	/// Both characters run 7 units past their sneak targets in 2 s while the screen fades to black,
	/// also in 2 s. Completion follows the fade.
	/// </summary>
	private void SneakOutScene_Exit( string[] parameters, Action onComplete )
	{
		RunCharacterTo( _player.transform,
		                _player.spriteRenderer,
		                _sneakLumiMovePoint.position.x + 7,
		                false,
		                2,
		                0.2f,
		                "Run",
		                "stand",
		                Ease.Linear );
		
		RunCharacterTo( _ofelia,
		                _ofelia.GetComponentInChildren<SpriteRenderer>(),
		                _sneakOfeliaMovePoint.position.x + 7,
		                true,
		                2,
		                0f,
		                "run",
		                "stand",
		                Ease.Linear );

		_screenEffectsManager.FadeIn( Color.black, 2, 0, () => { onComplete(); } );
	}

	/// <summary>
	/// Yarn handlers are void, so the timed sequence runs as a coroutine that later calls
	/// onComplete.
	/// </summary>
	private void TransitionToVortex( string[] parameters, Action onComplete )
	{
		StartCoroutine( _TransitionToVortex( onComplete ) );
	}

	private IEnumerator _TransitionToVortex( Action onComplete )
	{
		// Teleport characters to the first jump point
		_player.transform.position = vortexJumpStartPoint.position;
		// Both characters start from the same point; their jump paths separate them.
		_ofelia.transform.position = vortexJumpStartPoint.position;
		_ofelia.gameObject.SetActive( true );

		// Swap scenes
		sneakOutScene.gameObject.SetActive( false );
		vortexScene.gameObject.SetActive( true );

		// Fade in and dramatic jump into vortex
		_screenEffectsManager.FadeOut( Color.black, 3, 0 );
		JumpCharacterTo( _ofelia, true, 1, _vortexOfeliaJumpPath, "jump", "stand" );
		yield return JumpCharacterTo( _player.transform, true, 1.8f, _vortexLumiJumpPath, "Jump", "stand" );

		onComplete();
	}

	private void OfeliaEnterVortex( string[] parameters, Action onComplete )
	{
		StartCoroutine( _OfeliaEnterVortex( parameters, onComplete ) );
	}

	/// <summary>
	/// The first parameter selects the exit. With 0, Ofelia makes a single 0.75 s hop at power 0.9
	/// to the vortex centre. With any other integer, her sprite fades to transparent over 1 s. A
	/// missing or non-numeric parameter throws before anything plays.
	/// </summary>
	private IEnumerator _OfeliaEnterVortex( string[] parameters, Action onComplete )
	{
		var   vortexEnterType = int.Parse( parameters[0] );
		var renderer    = _ofelia.GetComponentInChildren<SpriteRenderer>();

		if ( vortexEnterType == 0 ) // normal cutscene enter into vortex
		{
			yield return JumpCharacterTo( _ofelia,
			                              false,
			                              0,
			                              new[]
			                              {
				                              new JumpInfo()
				                              {
					                              destination = _vortexCenter,
					                              jumpTime    = 0.75f,
					                              power       = 0.9f,
				                              }
			                              },
			                              "jump",
			                              "stand" );

			onComplete();
		}
		else
		{
			// SetLink kills the fade if the renderer's GameObject is destroyed, and in that case
			// onComplete is never called.
			renderer.DOFade( 0, 1 ).SetLink( renderer.gameObject ).OnComplete( delegate
			{
				onComplete();
			} );
		}
	}

	/// <summary>
	/// Music fades out over 3 s, and the command completes after the 2 s screen fade, so the music
	/// is still fading when the next line starts.
	/// </summary>
	private void SceneFadeOut( string[] parameters, Action onComplete )
	{
		_audioManager.StopMusic( 3f );
		_screenEffectsManager.FadeIn( Color.black, 2, 0, () => onComplete() );
	}

	/// <summary>
	/// Sets up the bedroom scene behind a black screen. The player is placed above the bed in a
	/// sitting pose. Ofelia is hidden, and Mr Tutorial is shown but fully transparent so he can
	/// fade in later. Scenes are swapped and the camera snaps to the room. After the 3 s reveal,
	/// the door-knock coroutine runs and completes the command.
	/// </summary>
	private void TransitionToLumiRoom( string[] parameters, Action onComplete )
	{
		// Swap scenes
		_player.transform.position = _pointAboveBed.position;
		_player.animationSystem.SetAnimationByName( "depressedSit" );

		_ofelia.gameObject.SetActive( false );
		_mrTutorial.gameObject.SetActive( true );
		
		var mrTutorialSpriteRenderer = _mrTutorial.GetComponentInChildren<SpriteRenderer>();
		mrTutorialSpriteRenderer.color = new( 1, 1, 1, 0 );

		vortexScene.gameObject.SetActive( false );
		lumiRoomScene.gameObject.SetActive( true );
		Camera.main!.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly( _lumiRoomVcam );
		
		_screenEffectsManager.SetFadeColor( Color.black );
		_screenEffectsManager.FadeOut( Color.black, 3, 0, () =>
		{
			StartCoroutine( _EnterMrTutorial( mrTutorialSpriteRenderer, onComplete ) );
		} );
	}

	/// <summary>
	/// Three knocks 0.3 s apart, a 1.4 s pause, the door opens, a 2 s wait, then Mr Tutorial fades
	/// to full opacity over 1 s, about 5 s in total.
	/// </summary>
	private IEnumerator _EnterMrTutorial( SpriteRenderer mrTutorialSpriteRenderer, Action onComplete )
	{
		_audioManager.PlaySoundOneShot( _doorKnockSFX, 0.7f );
		yield return new WaitForSeconds( 0.3f );
		_audioManager.PlaySoundOneShot( _doorKnockSFX, 0.7f );
		yield return new WaitForSeconds( 0.3f );
		_audioManager.PlaySoundOneShot( _doorKnockSFX, 0.7f );
		yield return new WaitForSeconds( 1.4f );
		
		_doorAnimator.Play( "doorOpen" );
		_audioManager.PlaySoundOneShot( _doorOpenSFX, 0.7f );
		yield return new WaitForSeconds( 2 );
		
		_mrTutorial.GetComponent<AnimationSystem>().SetAnimationByName( "mrTutorialStand" );
		yield return mrTutorialSpriteRenderer.DOFade( 1, 1 ).WaitForCompletion();
		
		onComplete();
	}
	
	/// <summary>
	/// Mr Tutorial turns around and looks worried while the room's black overlay fades to opaque
	/// over 2 s; completion follows that fade.
	/// </summary>
	private void MrTutorialExit( string[] parameters, Action onComplete )
	{
		var mrTutorialSpriteRenderer = _mrTutorial.GetComponentInChildren<SpriteRenderer>();
		mrTutorialSpriteRenderer.flipX = !mrTutorialSpriteRenderer.flipX;

		_mrTutorial.GetComponent<AnimationSystem>().SetAnimationByName( "mrTutorialWorry" );
		_lumiRoomBlack.DOFade( 1, 2 ).OnComplete( () =>
		{
			onComplete();
		} );
	}

	private void LumiRoomMontage( string[] parameters, Action onComplete )
	{
		StartCoroutine( _LumiRoomMontage( onComplete ) );
	}

	/// <summary>
	/// The player is kept on the bed while three night cycles play. Each cycle shows a toy, a night
	/// overlay, the door opening, Mr Tutorial jumping in with a costume, an action, and a reset at
	/// the door. The command completes only after the final reset and a 2 s wait.
	/// </summary>
	IEnumerator _LumiRoomMontage( Action onComplete )
	{
		_player.transform.position = _pointAboveBed.position;
		var mrTutorialSpriteRenderer = _mrTutorial.GetComponentInChildren<SpriteRenderer>();
		// Mr Tutorial is faded out fully before the black overlay lifts, so he is not seen while
		// the room is revealed.
		yield return mrTutorialSpriteRenderer.DOFade( 0, 1 ).SetLink( mrTutorialSpriteRenderer.gameObject ).WaitForCompletion();
		
		// This 2 s fade is not awaited; the 2 s wait after the music change covers it.
		_lumiRoomBlack.DOFade( 0, 2 ).SetLink( _lumiRoomBlack.gameObject );
		_doorAnimator.Play( "idle" );
		
		// Tutorial room
		_audioManager.ChangeMusic( _undergroundMusic, 0.7f, 3, 0 );
		yield return new WaitForSeconds( 2 );

		mrTutorialSpriteRenderer.flipX = false;
		_lumiRoomNight.gameObject.SetActive( true );
		yield return new WaitForSeconds( 2 );
		_lumiRoomNight.gameObject.SetActive( false );

		// Newspaper
		_roomToys[0].gameObject.SetActive( true );
		yield return new WaitForSeconds( 2 );
		_lumiRoomNight.gameObject.SetActive( true );
		yield return new WaitForSeconds( 2 );
		_lumiRoomNight.gameObject.SetActive( false );
		_doorAnimator.Play( "doorOpen" );
		yield return new WaitForSeconds( 1 );

		// Yielding on the nested coroutine holds the montage until Mr Tutorial's landing callback
		// fires.
		yield return StartCoroutine( LumiRoomMontageEnterMrTutorial( "chefJump", "chefLaugh" ) );
		
		yield return new WaitForSeconds( 3 );
		mrTutorialSpriteRenderer.GetComponent<Animator>().Play( "chefFire" );

		_fires[0].SetActive( true );
		yield return new WaitForSeconds( 2 );
		mrTutorialSpriteRenderer.GetComponent<Animator>().Play( "chefFire2" );
		
		_fires[1].SetActive( true );
		yield return new WaitForSeconds( 2 );

		// We need to clear the fires here asap!
		foreach ( var stopEmit in _fires[0].GetComponentsInChildren<ParticleSystem>() )
		{
			// Stop alone would let already-emitted particles live out their lifetime; Clear
			// removes them so the fire vanishes at once.
			stopEmit.Stop();
			stopEmit.Clear();
		}
		foreach ( var stopEmit in _fires[1].GetComponentsInChildren<ParticleSystem>() )
		{
			stopEmit.Stop();
			stopEmit.Clear();
		}
		
		// Leaves the night overlay on, which the next segment switches off at its start.
		ResetMrTutorialAtDoor( mrTutorialSpriteRenderer );
		yield return new WaitForSeconds( 2 );

		// Amusementpark
		_lumiRoomNight.gameObject.SetActive( false );
		_roomToys[1].gameObject.SetActive( true );
		yield return new WaitForSeconds( 2 );
		_lumiRoomNight.gameObject.SetActive( true );
		yield return new WaitForSeconds( 2 );
		_lumiRoomNight.gameObject.SetActive( false );
		_doorAnimator.Play( "doorOpen" );
		
		yield return StartCoroutine( LumiRoomMontageEnterMrTutorial( "firemanJump", "fireman" ) );

		yield return new WaitForSeconds( 2.5f );
		mrTutorialSpriteRenderer.GetComponent<Animator>().Play( "firemanShoot" );
		_waterStream.gameObject.SetActive( true );
		yield return new WaitForSeconds( 0.25f );
		// Mr Tutorial's animator runs only during the 2 s water spray. Afterwards it is disabled
		// and its rotation zeroed, so the pose it left behind does not carry into the next
		// segment.
		_mrTutorialAnimator.enabled = true;
		yield return new WaitForSeconds( 2 );

		_waterStream.gameObject.SetActive( false );
		_mrTutorialAnimator.enabled                  = false;
		_mrTutorialAnimator.transform.eulerAngles = Vector3.zero;
		ResetMrTutorialAtDoor( mrTutorialSpriteRenderer );
		// Index 3 appears at the end of the fireman segment, before index 2 in the next one.
		_roomToys[3].gameObject.SetActive( true );
		yield return new WaitForSeconds( 2 );
		
		// Shuffler
		_lumiRoomNight.gameObject.SetActive( false );
		_roomToys[2].gameObject.SetActive( true );
		// The dog's entity is activated and stands for 2 s, then moves to its sleep point with a
		// sleep pose while the night overlay is on.
		_dogAnimationSystem.GetComponentInParent<Entity>().gameObject.SetActive( true );
		_dogAnimationSystem.SetAnimationByName( "stand" );
		yield return new WaitForSeconds( 2 );
		_lumiRoomNight.gameObject.SetActive( true );
		_dogAnimationSystem.transform.position        = _dogSleepPoint.position;
		_dogAnimationSystem.SetAnimationByName( "sleep" );
		_dogAnimationSystem.GetComponent<SpriteRenderer>().flipX = false;
		yield return new WaitForSeconds( 2 );
		_lumiRoomNight.gameObject.SetActive( false );
		_doorAnimator.Play( "doorOpen" );

		yield return StartCoroutine( LumiRoomMontageEnterMrTutorial( "firemanJump", "clown" ) );

		yield return new WaitForSeconds( 2 );
		_explosion.SetActive( true );
		
		// Only position and colour are reset afterwards, so Mr Tutorial stays inactive from here
		// on.
		_mrTutorial.gameObject.SetActive( false );
		yield return new WaitForSeconds( 1.5f );
		
		ResetMrTutorialAtDoor( mrTutorialSpriteRenderer );
		yield return new WaitForSeconds( 2 );
		
		onComplete();
	}

	/// <summary>
	/// Switches the night overlay on, closes the door animation, moves Mr Tutorial back to the
	/// position saved at setup and makes him transparent for his next entrance.
	/// </summary>
	void ResetMrTutorialAtDoor(SpriteRenderer mrTutorialSpriteRenderer)
	{
		_lumiRoomNight.gameObject.SetActive(true);
		_doorAnimator.Play("idle");
		_mrTutorial.transform.position = _mrTutorialDoorPos;
		mrTutorialSpriteRenderer.color = new Color( 1, 1, 1, 0 );
	}

	/// <summary>
	/// Builds one DOTween sequence: an optional delay, then for each JumpInfo a jump sound and
	/// animation, a linear single-bounce DOJump, a landing sound with a facing change and landing
	/// animation, and a wait. The sequence plays even when the returned instruction is discarded.
	/// Example: a 1.8 s delay and two hops of 0.75 s, each followed by 0.2 s, finish after 1.8 + 2
	/// × 0.95 = 3.7 s.
	/// </summary>
	YieldInstruction JumpCharacterTo( Transform character,
	                                  bool      reverseDir, 
	                                  float     delay,
	                                  JumpInfo[] jumpInfos,
	                                  string    jumpAnimationName,
	                                  string    landAnimation )
	{
		var sequence = DOTween.Sequence();
		var animSystem = character.GetComponentInChildren<AnimationSystem>();
		if ( delay > 0 )
		{
			sequence.AppendInterval( delay );
		}

		for ( int i = 0; i < jumpInfos.Length; i++ )
		{
			// Declared inside the loop body, so each callback captures its own hop rather than the
			// last one.
			var info = jumpInfos[i];
			sequence.AppendCallback( delegate
			{
				_audioManager.PlaySoundOneShot( _jumpSFX, 0.7f );
				animSystem.SetAnimationByName( jumpAnimationName );
			} );

			// The destination position is read when the sequence is built, so a destination that
			// moves later is not followed.
			sequence.Append( character
			                .DOJump( info.destination.position, info.power, 1, info.jumpTime, false )
			                .SetEase( Ease.Linear ) );

			sequence.AppendCallback( delegate
			{
				_audioManager.PlaySoundOneShot( _landSFX, 0.7f );
				// Set flip for animations that need to be facing a direction
				animSystem.spriteRenderers[0].flipX = info.flipXAfterJump;
				// This always copies the player's own flip to its first child sprite, whichever
				// character is jumping.
				_player.spriteRenderer.transform.GetChild( 0 ).GetComponent<SpriteRenderer>().flipX =
					_player.spriteRenderer.flipX;
				// Play the landing animation
				animSystem.SetAnimationByName( landAnimation );
			} );

			// A zero value adds no pause between hops.
			sequence.AppendInterval( info.timeToWaitAfterJump );
		}

		return sequence.WaitForCompletion();
	}

	/// <summary>
	/// Makes Mr Tutorial visible, plays the jump animation and arcs him 3 units left of his current
	/// position. On landing, Ofelia is squashed if she has a StretchAndSquasher, and the after-jump
	/// animation plays. The do-while polls each frame and always yields at least once, even if the
	/// callback were to fire at once.
	/// </summary>
	IEnumerator LumiRoomMontageEnterMrTutorial( string jumpName, string animationNameAfterJump )
	{
		var mrTutorialSpriteRenderer = _mrTutorial.GetComponentInChildren<SpriteRenderer>();
		mrTutorialSpriteRenderer.color = new( 1, 1, 1, 1 );
		mrTutorialSpriteRenderer.GetComponent<Animator>().Play( jumpName );
		var wait = true;
		_mrTutorial.JumpObjectInArc( _mrTutorial.transform.position - new Vector3( 3, 0, 0 ), 2.5f, 0.75f, _jumpCurve, () =>
		{
			_ofelia.GetComponentInChildren<StretchAndSquasher>()?.SquashAnimation( new( 0, -5 ), 0.5f );
			mrTutorialSpriteRenderer.GetComponent<Animator>().Play( animationNameAfterJump );
			wait = false;
		} );
		do
		{
			yield return null;
		} while ( wait );
	}

	/// <summary>
	/// Hands onComplete straight to the 3 s reveal fade, so the command ends when the coin scene is
	/// fully visible.
	/// </summary>
	private void CoinScene( string[] parameters, Action onComplete )
	{
		_player.transform.position = _coinSceneLumiPoints[0].position;
		lumiRoomScene.gameObject.SetActive( false );
		coinCollectionScene.gameObject.SetActive( true );
		_screenEffectsManager.SetFadeColor( Color.black );
		_screenEffectsManager.FadeOut( Color.black, 3, 0, onComplete );
	}

	/// <summary>
	/// The first parameter is the spawn round, 0 to 2; a missing or non-numeric value throws.
	/// </summary>
	private void CoinsSpawn( string[] parameters, Action onComplete )
	{
		StartCoroutine( _CoinsSpawn( int.Parse( parameters[0] ), onComplete ) );
	}

	private IEnumerator _CoinsSpawn( int index, Action onComplete )
	{
		// the reason that each index here is separate as opposed to one big foreach
		// loop is because the characters won't move until this is complete.
		switch ( index )
		{
			case 0:
				_audioManager.PlaySoundOneShot( _coinSpawnStartSFX, 0.7f );
				// Cases 0 and 1 follow the same pattern: fade the spawner in over 0.5 s, launch
				// coins 0.75 s apart, wait 0.5 s, fade the spawner out, then run 1 s to the next
				// point. Case 0 with three coins takes 0.5 + 2.25 + 0.5 + 0.5 + 1 = 4.75 s.
				yield return _rockSpawnerRenderers[0]
				             .DOFade( 1, 0.5f )
				             .SetEase( Ease.InOutSine )
				             .SetId( this )
				             .WaitForCompletion();

				for ( int i = 0; i < 3; i++ )
				{
					_audioManager.PlaySoundOneShot( _coinSpawnFlySFX, 0.6f );
					var coin = _diContainer.InstantiatePrefab( _coinPrefab ).transform;

					coin.transform.position   = _rockSpawnerPoints[0].position;
					coin.transform.localScale = Vector3.one;
					// The arc targets the player's position at launch time and does not track
					// later movement.
					coin.JumpObjectInArc( _player.transform.position, 6, 1.5f, _coinAnimationCurve );
					yield return new WaitForSeconds( 0.75f );
				}

				yield return new WaitForSeconds( 0.5f );

				yield return _rockSpawnerRenderers[0]
				             .DOFade( 0, 0.5f )
				             .SetEase( Ease.InOutSine )
				             .SetId( this )
				             .WaitForCompletion();

				yield return RunCharacterTo( _player.transform,
				                             _player.spriteRenderer,
				                             _coinSceneLumiPoints[1].position.x,
				                             false,
				                             1,
				                             0f,
				                             "run_eyesShadow",
				                             "standEyeShadow",
				                             Ease.InOutSine,
				                             null );
				break;

			case 1:
				_audioManager.PlaySoundOneShot( _coinSpawnStartSFX, 0.7f );
				yield return _rockSpawnerRenderers[1]
				             .DOFade( 1, 0.5f )
				             .SetEase( Ease.InOutSine )
				             .SetId( this )
				             .WaitForCompletion();

				for ( int i = 0; i < 1; i++ )
				{
					_audioManager.PlaySoundOneShot( _coinSpawnFlySFX, 0.6f );
					var coin = _diContainer.InstantiatePrefab( _coinPrefab ).transform;

					coin.transform.position   = _rockSpawnerPoints[1].position;
					coin.transform.localScale = Vector3.one;
					coin.JumpObjectInArc( _player.transform.position, 6, 1.5f, _coinAnimationCurve );
					yield return new WaitForSeconds( 0.75f );
				}

				yield return new WaitForSeconds( 0.5f );

				yield return _rockSpawnerRenderers[1]
				             .DOFade( 0, 0.5f )
				             .SetEase( Ease.InOutSine )
				             .SetId( this )
				             .WaitForCompletion();

				yield return RunCharacterTo( _player.transform,
				                             _player.spriteRenderer,
				                             _coinSceneLumiPoints[2].position.x,
				                             false,
				                             1,
				                             0f,
				                             "run_eyesShadow",
				                             "standEyeShadow",
				                             Ease.InOutSine,
				                             null );
				break;

			case 2:
				// This run is not awaited, so the camera pan and falling coins start while the
				// player is still moving toward point 3.
				RunCharacterTo( _player.transform, _player.spriteRenderer, _coinSceneLumiPoints[3].position.x,
				                false, 2, 0, "Run", "stand" );
				_coinScenePanCamera.gameObject.SetActive( true );

				for ( int i = 0; i < 4; i++ )
				{
					_audioManager.PlaySoundOneShot( _coinSpawnFlySFX, 0.6f );
					var coin = _diContainer.InstantiatePrefab( _coinThatGetsDestroyedOnCollisionPrefab ).transform;

					// Drops each coin 10 units above the player's height at point 2's x. Example:
					// player y −2 and point x 5 give (5, 8, 0).
					coin.transform.position =
						new Vector3( 0, _player.transform.position.y, 0 ) + new Vector3(
							_coinSceneLumiPoints[2].position.x,
							10, 0 );

					coin.transform.localScale = Vector3.one;
					var rb = coin.gameObject.AddComponent<Rigidbody2D>();
					// Only the starting speed is set, 1 unit per second downward; from then on the
					// Rigidbody2D's own physics moves the coin.
					rb.velocity =  Vector2.down;
					yield return new WaitForSeconds( 0.4f );
				}

				yield return new WaitForSeconds( 1.5f );
				_player.animationSystem.SetAnimationByName( "pickupPhoto" );
				_photoOnFloor.SetActive( false );
				yield return new WaitForSeconds( 0.5f );
				_player.animationSystem.SetAnimationByName( "lookAtPhoto" );
				yield return new WaitForSeconds( 0.5f );
				break;
		}

		// An index with no matching case reaches this line directly and completes at once.
		onComplete();
	}
	#endregion

	/// <summary>
	/// Faces the character toward the target x and tweens only its x after the delay. Footsteps
	/// start when the tween starts and stop when it ends, and then the end animation plays.
	/// Example: at x 2 heading to x −3, flipX is true, or false when reverseDir is set. The
	/// returned instruction lets coroutines wait for the run to finish.
	/// </summary>
	YieldInstruction RunCharacterTo( Transform       character,
	                                 SpriteRenderer  mainSpriteRenderer,
	                                 float           position,
	                                 bool            reverseDir,
	                                 float           time,
	                                 float           delay,
	                                 string          animationName,
	                                 string          animationOnComplete,
	                                 Ease            runEase    = Ease.InOutSine,
	                                 Action          onComplete = null )
	{
		// Assigned in OnStart and read by the completion callbacks, so the closures share this
		// local.
		Coroutine                _footstepsCoroutine = null;
		AnimationSystem         animSystem          = character.GetComponent<AnimationSystem>();
		bool flipX          = character.transform.position.x > position;
		if ( reverseDir )
			flipX = !flipX;
		mainSpriteRenderer.flipX              = flipX;
		_player.spriteRenderer.transform.GetChild( 0 ).GetComponent<SpriteRenderer>().flipX = _player.spriteRenderer.flipX;
		var returnValue = character.DOMoveX( position, time )
		             .SetEase( runEase )
		             .SetDelay( delay )
		             .SetLink( character.gameObject )
		             .OnStart( delegate { _footstepsCoroutine = StartCoroutine( PlayFootsteps() ); } )
		             .OnComplete( delegate
		             {
			             StopCoroutine( _footstepsCoroutine );
			             animSystem?.SetAnimationByName( animationOnComplete );
			             onComplete?.Invoke();
		             } );
		
		// Set after the tween is created, so the run animation also plays during the start delay.
		animSystem?.SetAnimationByName( animationName );

		// Move player controller as well if available.
		var player = character.GetComponent<PlayerInputController>();
		// A second OnComplete replaces the first one in DOTween. That is why this callback repeats
		// the footstep stop, the end animation and onComplete, and also restores the controller's
		// saved enabled and canSetAnimations flags.
		if ( player )
		{
			var canSetAnimations = player.canSetAnimations;
			var playerEnabled    = player.enabled;
			player.canSetAnimations = false;
			player.enabled          = false;

			returnValue.OnComplete( delegate
			{
				StopCoroutine( _footstepsCoroutine );
				animSystem.SetAnimationByName( animationOnComplete );

				player.enabled          = playerEnabled;
				player.canSetAnimations = canSetAnimations;

				onComplete?.Invoke();
			} );

			// The direction component is set to match the sprite flip: −1 when facing left, +1
			// when facing right.
			player.entity.properties.GetObjectOfType<DirectionComponent>().direction =
				new Vector2( flipX ? -1 : 1, 0 );
		}

		return returnValue.WaitForCompletion();
	}

	/// <summary>
	/// Plays a step every 0.5 s until RunCharacterTo stops it, so a 2 s run gives about four steps.
	/// </summary>
	IEnumerator PlayFootsteps()
	{
		while ( true )
		{
			_audioManager.PlaySoundOneShot( _footstepsSFX, 0.7f );
			yield return new WaitForSeconds( 0.5f );
		}
	}

	/// <summary>
	/// One hop of a JumpCharacterTo path, set in the inspector.
	/// </summary>
	[Serializable]
	public struct JumpInfo
	{
		public Transform destination;
		public float     jumpTime;
		public float     power;
		/// <summary>
		/// Pause after landing before the next hop; zero adds nothing.
		/// </summary>
		public float     timeToWaitAfterJump;
		/// <summary>
		/// Applied to the jumper's first sprite renderer at landing, before the landing animation
		/// plays.
		/// </summary>
		public bool      flipXAfterJump;
	}
}
