// Stand-in for DOTween's Sequence: tweens and callbacks placed on one timeline, driven by the sequence's own position.
using System.Collections.Generic;

namespace DG.Tweening
{
    public sealed class Sequence : Tween
    {
        sealed class Item
        {
            internal float at;
            internal Tween tween;
            internal TweenCallback callback;
            internal float End => tween == null ? at : at + tween.FullDuration;
        }

        readonly List<Item> _items = new List<Item>();
        float _last = -1f;
        int _lastLoop;

        internal Sequence()
        {
            ease = Ease.Linear;
        }

        internal void AddTween(float at, Tween tween)
        {
            if (tween == null) return;
            TweenManager.Remove(tween);
            tween.isSequenced = true;
            tween.isSpeedBased = false;
            if (tween.loops < 0) tween.loops = 1;
            at += tween.delay;
            tween.delay = 0f;
            AddItem(new Item { at = at, tween = tween });
        }

        internal void AppendCallback(TweenCallback callback) => AddItem(new Item { at = duration, callback = callback });

        void AddItem(Item item)
        {
            int index = _items.Count;
            while (index > 0 && _items[index - 1].at > item.at) index--;
            _items.Insert(index, item);
            if (item.End > duration) duration = item.End;
        }

        internal void Append(Tween tween) => AddTween(duration, tween);

        internal void AppendInterval(float interval)
        {
            duration += interval;
        }

        internal override void Startup() { }

        internal override void ApplyAt(int loop, float position)
        {
            if (loop != _lastLoop)
            {
                // A new loop: Restart and Incremental start over; Yoyo turns back from where it is.
                if (loopType != LoopType.Yoyo) RewindItems();
                _lastLoop = loop;
            }
            float t = duration > 0f ? position / duration : 1f;
            bool backwards = loopType == LoopType.Yoyo && (loop & 1) == 1;
            DriveTo(Evaluate(backwards ? 1f - t : t) * duration);
        }

        void DriveTo(float target)
        {
            float last = _last;
            _last = target;
            if (target >= last)
            {
                for (int i = 0; i < _items.Count && active; i++)
                {
                    Item item = _items[i];
                    if (item.callback != null)
                    {
                        if (last < item.at && item.at <= target) Fire(item.callback);
                    }
                    else if (target >= item.at && !(last >= 0f && last > item.End))
                    {
                        item.tween.Goto(target - item.at);
                    }
                }
            }
            else
            {
                for (int i = _items.Count - 1; i >= 0 && active; i--)
                {
                    Item item = _items[i];
                    if (item.callback != null)
                    {
                        if (target <= item.at && item.at < last) Fire(item.callback);
                    }
                    else if (last >= item.at && target < item.End)
                    {
                        item.tween.Goto(target - item.at);
                    }
                }
            }
        }

        void RewindItems()
        {
            for (int i = _items.Count - 1; i >= 0; i--) _items[i].tween?.Rewind();
            _last = -1f;
        }

        internal override void RewindValues()
        {
            RewindItems();
            _lastLoop = 0;
        }

        internal override void OnKilled()
        {
            foreach (Item item in _items)
            {
                if (item.tween == null) continue;
                item.tween.isSequenced = false;
                item.tween.Kill();
            }
        }
    }
}
