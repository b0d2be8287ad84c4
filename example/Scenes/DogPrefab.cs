/*
 * Builds the dog prefab in code. Create gives EngineHost.CreatePrefab a setup callback that adds
 * the physics body, the Body and Sprite children with the animation components, and the
 * DesktopCharacter node, wiring each component to the others by field name. The Entity added first
 * is captured in a local variable and returned, so Create returns null unless that callback has
 * run by the time CreatePrefab returns.
 */
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The dog of the desktop stages: a body that moves and lands like Lumi's, its renderer and animations on a
    /// child (the stages move the dog through the renderer's parent), and the desktop character that lets it be
    /// dragged, clicked and dropped into the memory loader.
    /// </summary>
    public static class DogPrefab
    {
        /// <summary>
        /// The dog's one animator controller, named Dog, is built from these state names in this
        /// order.
        /// </summary>
        static readonly string[] AnimationStates =
        {
            "stand", "sit", "spin", "jump", "fall", "bark", "barkSingle", "whimper", "nod", "shootLaser", "pet",
            "transform1", "transform3", "reversePet", "sleep", "wakeUp", "serious", "tailBlinking", "sonarIndicator1",
            "sonarIndicator2", "sonarIndicator3", "transformForBoss", "lookForEnergy", "foundEnergy", "idleMonster",
            "dragForward", "dragBackwards", "dragForwardDizzy", "dragBackwardsDizzy"
        };

        public static Entity Create()
        {
            Entity dog = null;
            EngineHost.CreatePrefab("Dog", root =>
            {
                dog = root.AddComponent<Entity>();
                var rigidbody = root.AddComponent<Rigidbody2D>();
                // This root BoxCollider2D is the dog's normal collider. It goes to the movement
                // controller and to DesktopCharacter's _normalColliders, while the
                // DesktopCharacter child gets a separate one.
                var collider = root.AddComponent<BoxCollider2D>();
                root.AddComponent<DirectionComponent>();

                // Body sits between the root and Sprite. It is handed to both PlatformAttachable
                // and CharacterRenderer as spriteRotationObject, and it holds the AnimationSystem
                // that drives the Animator on Sprite.
                var body = Ui.Node("Body", root.transform).transform;
                var sprite = Ui.Node("Sprite", body, typeof(SpriteRenderer), typeof(Animator));
                var spriteRenderer = sprite.GetComponent<SpriteRenderer>();
                var controllerAsset = new RuntimeAnimatorController("Dog", AnimationStates);
                sprite.GetComponent<Animator>().runtimeAnimatorController = controllerAsset;

                // The root transform, not Body, is the transform that PlatformAttachable attaches.
                var platformAttachable = root.AddComponent<PlatformAttachable>()
                    .Set("transformToAttach", root.transform).Set("spriteRotationObject", body);
                var movement = root.AddComponent<CharacterMovementController>()
                    .Set("rigidbody", rigidbody).Set("collider", collider).Set("platformAttachable", platformAttachable);
                // The one sprite renderer is passed as both renderers and _spriteRenderers, and
                // the Sprite transform also serves as the head anchor.
                var animation = body.gameObject.AddComponent<AnimationSystem>()
                    .Set("renderers", new Renderer[] { spriteRenderer })
                    .Set("directionComponent", root.GetComponent<DirectionComponent>())
                    .Set("_animator", sprite.GetComponent<Animator>())
                    .Set("_spriteRenderers", new[] { spriteRenderer })
                    .Set("_headAnchor", sprite.transform);
                body.gameObject.AddComponent<CharacterRenderer>()
                    .Set("animationSystem", animation)
                    .Set("spriteRenderers", new[] { spriteRenderer })
                    .Set("spriteRotationObject", body)
                    .Set("characterMovementController", movement);

                // This child's own BoxCollider2D becomes DesktopCharacter's feetTrigger, kept
                // apart from the root's normal collider.
                var desktop = Ui.Node("DesktopCharacter", root.transform, typeof(BoxCollider2D));
                desktop.AddComponent<DesktopCharacter>()
                    .Set("_characterRootTransform", root.transform)
                    .Set("_renderer", spriteRenderer)
                    .Set("_animationSystem", animation)
                    .Set("_rigidbody", rigidbody)
                    .Set("_spriteRenderer", spriteRenderer)
                    .Set("_platformAttachable", platformAttachable)
                    .Set("_characterMovementController", movement)
                    .Set("_normalColliders", new Collider2D[] { collider })
                    .Set("feetTrigger", desktop.GetComponent<BoxCollider2D>());
            });
            return dog;
        }
    }
}
