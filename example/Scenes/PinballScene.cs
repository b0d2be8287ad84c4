using UnityEngine;

namespace Example
{
    /// <summary>
    /// Stage 2's pinball section beyond its camera and spawn: the moving targets machine, whose conveyors scroll coins,
    /// enemies and spikes through the pinball area, and the gate to the high striker room (a prefab the section makes
    /// when the player goes through the gate). Coins and enemies are touched or struck for their score.
    /// </summary>
    public static class PinballScene
    {
        public static void Build(PinballSectionManager pinball)
        {
            var gainText = EngineHost.CreatePrefab("ScoreGainText", go => go.AddComponent<SuperTextMesh>().gameObject.AddComponent<ScoreGainText>())
                .GetComponent<ScoreGainText>();
            GameObject coin = Scoring("Coin", 10, gainText, false);
            GameObject largeCoin = Scoring("LargeCoin", 100, gainText, false);

            var targets = Ui.Node("MovingTargets", pinball.pinballMachine.transform).AddComponent<MovingTargetsMachine>();
            targets.numberOfItemsCoexisting = 6;
            targets.boundryDistance = 12f;
            // The conveyors share one spawn counter: both take a new item every 25 physics steps.
            targets.ticksPerItem = 24;
            targets.coinPrefab = coin;
            targets.largeCoinPrefab = largeCoin;
            targets.enemyPrefab = Scoring("Enemy", 50, gainText, true);
            targets.spikePrefab = EngineHost.CreatePrefab("Spike", go =>
            {
                go.AddComponent<SpriteRenderer>();
                go.AddComponent<BoxCollider2D>().isTrigger = true;
                go.AddComponent<PlayerHitter>();
            });
            var coins = MovingTargetsMachine.Conveyer.ItemType.coin;
            var pattern = new[] { coins, coins, MovingTargetsMachine.Conveyer.ItemType.enemy, coins, MovingTargetsMachine.Conveyer.ItemType.spike,
                MovingTargetsMachine.Conveyer.ItemType.largeCoin };
            targets.conveyers = new[]
            {
                Conveyer(targets.transform, "TopBelt", MovingTargetsMachine.Conveyer.Direction.right, 3f, pattern),
                Conveyer(targets.transform, "BottomBelt", MovingTargetsMachine.Conveyer.Direction.left, 0f, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Reverse(pattern)))
            };

            // The gate: the player hitting it opens its vortex, which takes her into the high striker room (once).
            pinball.highStrikerGate.gameObject.AddComponent<CircleCollider2D>();
            var gate = pinball.highStrikerGate.gameObject.AddComponent<CollisionTriggerWithPlayer>();
            gate.invokeOnce = true;
            gate.colliderType = CollisionTriggerWithPlayer.ColliderType.mainCollider;
            gate.onCollisionEnter.AddListener(collision =>
            {
                pinball.OnGateOpenCallback();
                pinball.PlayerEnterHighStrikerRoom();
            });
            pinball.Set("_highStrikerMachinePrefab", HighStrikerRoom(coin, largeCoin));
        }

        /// <summary>A conveyor starting on the machine's middle line (the machine measures its items' distance from there).</summary>
        static MovingTargetsMachine.Conveyer Conveyer(Transform machine, string name, MovingTargetsMachine.Conveyer.Direction direction, float y,
            MovingTargetsMachine.Conveyer.ItemType[] pattern) => new MovingTargetsMachine.Conveyer
        {
            startingPoint = StageNodes.Point(name, machine, 0f, y),
            direction = direction,
            items = new[] { new MovingTargetsMachine.Conveyer.ItemTypeLevelData { itemTypes = pattern } }
        };

        /// <summary>Something that grants its score when the player touches (or, <paramref name="attackable"/>, strikes) it, and goes.</summary>
        static GameObject Scoring(string name, int score, ScoreGainText gainText, bool attackable) => EngineHost.CreatePrefab(name, go =>
        {
            go.AddComponent<SpriteRenderer>();
            go.AddComponent<Rigidbody2D>().isKinematic = true;
            go.AddComponent<CircleCollider2D>().isTrigger = true;
            var granter = go.AddComponent<ScoreGranter>().Set("_scoreGainTextPrefab", gainText);
            granter.scoreToGrant = score;
            var hittable = go.AddComponent<Hittable>();
            hittable.attackable = attackable;
            hittable.spriteRenderers = new[] { go.GetComponent<SpriteRenderer>() };
            hittable.onHit.AddListener(granter.GrantScore);
            hittable.onHit.AddListener(go.AddComponent<Despawner>().Despawn);
        });

        /// <summary>
        /// The high striker room: the machine with its segments (a score text and a bar each), the bulbs up both sides of
        /// its frame, the puck that rises, the coin cannons, and the pad whose hit sets it off after the player's jump.
        /// </summary>
        static GameObject HighStrikerRoom(GameObject coin, GameObject largeCoin) => EngineHost.CreatePrefab("HighStrikerRoom", room =>
        {
            Transform r = room.transform;
            r.position = new Vector3(100f, 0f, 0f);
            var machine = Ui.Node("HighStrikerMachine", r).AddComponent<HighStrikerMachine>();
            var segment = EngineHost.CreatePrefab("HighStrikerSegment", go =>
            {
                var bar = Ui.Node("Bar", go.transform, typeof(SpriteRenderer));
                go.AddComponent<HighStrikerSegment>().Set("coinsText", Ui.Text("Score", go.transform)).Set("graphicScaler", bar.transform)
                    .Set("graphic", bar.GetComponent<SpriteRenderer>());
            }).GetComponent<HighStrikerSegment>();
            Transform Frame(string name, float x)
            {
                Transform frame = StageNodes.Point(name, r, x, 0f);
                for (int i = 0; i < 4; i++) StageNodes.Point("Bulb" + i, frame, 0f, 1f + i * 3f).gameObject.AddComponent<Toggler>();
                return frame;
            }
            machine.segmentsData = new[]
            {
                new HighStrikerMachine.SegmentData { weight = 2f },
                new HighStrikerMachine.SegmentData { weight = 2f, coins = 5 },
                new HighStrikerMachine.SegmentData { weight = 1f, coins = 10, largeCoins = 1 }
            };
            machine.jackpotSegmentData = new HighStrikerMachine.SegmentData { coins = 20, largeCoins = 3 };
            machine.Set("movingPart", StageNodes.Point("Puck", machine.transform, 0f, 0f))
                .Set("virtualCamera", Ui.Node("HighStrikerCamera", r).AddComponent<Cinemachine.CinemachineVirtualCamera>())
                .Set("coinPrefab", coin).Set("LargeCoinPrefab", largeCoin)
                .Set("coinCannons", new[] { StageNodes.Point("LeftCannon", r, -1.5f, 11f), StageNodes.Point("RightCannon", r, 1.5f, 11f) })
                .Set("riseParticles", new[] { Ui.Node("RiseParticles", machine.transform, typeof(ParticleSystem)).GetComponent<ParticleSystem>() })
                .Set("coinExplosionParticle", Ui.Node("CoinBurst", r, typeof(ParticleSystem)).GetComponent<ParticleSystem>())
                .Set("cameraFollowTarget", StageNodes.Point("CameraTarget", r, 0f, 0f)).Set("segmentPrefab", segment)
                .Set("floor", StageNodes.Point("Floor", r, 0f, -1f)).Set("spawnPosition", StageNodes.Point("Spawn", r, -4f, 0f))
                .Set("mainLightQuad", Ui.Node("LightQuad", machine.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>())
                .Set("leftFrame", Frame("LeftFrame", -1f)).Set("rightFrame", Frame("RightFrame", 1f));
            Clips.FillUnset(machine);
            var pad = Ui.Node("Pad", r, typeof(BoxCollider2D), typeof(Platform)).AddComponent<CollisionTriggerWithPlayer>();
            pad.transform.localPosition = new Vector3(0f, -1f, 0f);
            pad.GetComponent<BoxCollider2D>().size = new Vector2(12f, 1f);
            pad.colliderType = CollisionTriggerWithPlayer.ColliderType.mainCollider;
            pad.onCollisionEnter.AddListener(machine.OnPlayerCollision);
        });
    }
}
