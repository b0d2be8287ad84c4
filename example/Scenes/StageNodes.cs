using UnityEngine;

namespace Example
{
    /// <summary>Pieces the story stages' scenes share: hidden objects, placed points, per-entry events, timed states, Ofelia.</summary>
    public static class StageNodes
    {
        /// <summary>An object that starts hidden (a room or a prop a command shows).</summary>
        public static GameObject Off(string name, Transform parent)
        {
            var go = Ui.Node(name, parent);
            go.SetActive(false);
            return go;
        }

        public static Transform Point(string name, Transform parent, float x, float y)
        {
            var point = Ui.Node(name, parent).transform;
            point.localPosition = new Vector3(x, y, 0f);
            return point;
        }

        /// <summary>A Stage's per-entry events, one per entry index below <paramref name="count"/>.</summary>
        public static UnityEngine.Events.UnityEvent[] Entries(int count)
        {
            var entries = new UnityEngine.Events.UnityEvent[count];
            for (int i = 0; i < count; i++) entries[i] = new UnityEngine.Events.UnityEvent();
            return entries;
        }

        /// <summary>A state that starts something, lasts <paramref name="duration"/> seconds and may end something when it stops.</summary>
        public static MonoState State(string name, Transform parent, float duration, UnityEngine.Events.UnityAction onStart,
            UnityEngine.Events.UnityAction onStop = null)
        {
            var state = Ui.Node(name, parent).AddComponent<MonoState>();
            state.duration = duration;
            if (onStart != null) state.onStart.AddListener(onStart);
            if (onStop != null) state.onStop.AddListener(onStop);
            return state;
        }

        /// <summary>A StartDialogue that runs <paramref name="node"/> of the stage's program.</summary>
        public static StartDialogue Dialogue(string name, Transform parent, YarnProgram program, string node)
        {
            var dialogue = Ui.Node(name, parent).AddComponent<StartDialogue>();
            dialogue.yarnProgram = program;
            dialogue.startNode = node;
            return dialogue;
        }

        /// <summary>Ofelia in the memories: a sprite with its animator and animation system, and her squash; hidden.</summary>
        public static Transform Ofelia(Transform parent)
        {
            GameObject ofelia = Off("Ofelia", parent);
            var sprite = Ui.Node("Sprite", ofelia.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
            var animator = sprite.gameObject.AddComponent<Animator>();
            animator.runtimeAnimatorController = new RuntimeAnimatorController("Ofelia", new[] { "stand", "jump", "run", "sit" });
            sprite.gameObject.AddComponent<AnimationSystem>().Set("_animator", animator).Set("_spriteRenderers", new[] { sprite })
                .Set("renderers", new Renderer[] { sprite });
            Ui.Node("Squash", ofelia.transform).AddComponent<StretchAndSquasher>();
            return ofelia.transform;
        }
    }
}
