/*
 * StateSprite picks a SpriteRenderer sprite by state name and sets its colour from strings. The
 * test fills the states before activation, then checks state switches, sprite lookups and colour
 * parsing.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Blocks.Tests
{
    public class StateSpriteTests : Scene
    {
        [Fact]
        public void StateSpriteSwitchesReadsAndColours()
        {
            var idle = new Sprite();
            var busy = new Sprite();
            var go = new GameObject("sprite");
            // The object stays inactive while states are assigned, so activation sees the list and
            // the first state, "idle", becomes current.
            go.SetActive(false);
            var sprite = go.AddComponent<StateSprite>();
            sprite.states = new List<StateSprite.State>
            {
                new StateSprite.State {state = "idle", sprite = idle},
                new StateSprite.State {state = "busy", sprite = busy}
            };
            go.SetActive(true);
            var renderer = go.GetComponent<SpriteRenderer>();
            Assert.Equal("idle", sprite.curState);

            sprite.TriggerState("busy");
            // An unknown state name is ignored, leaving "busy" current.
            sprite.TriggerState("unknown");
            Assert.Equal("busy", sprite.curState);
            Assert.Same(busy, renderer.sprite);
            // A null name returns the current state's sprite.
            Assert.Same(busy, sprite.GetSprite(null));
            Assert.Same(idle, sprite.GetSprite("idle"));

            sprite.SetColor("#FF000080");
            sprite.SetColor("red");
            // "red" leaves the colour unchanged, while alpha 80 hex is 128, giving 128/255.
            Assert.Equal(new Color(1, 0, 0, 128 / 255f), renderer.color);
            sprite.SetColor("#00FF00");
            // Six hex digits set the alpha to 1.
            Assert.Equal(new Color(0, 1, 0, 1), renderer.color);
        }
    }
}
