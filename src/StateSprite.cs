/*
 * Maps state names to sprites configured in the inspector. TriggerState swaps the SpriteRenderer's
 * sprite to the one for the given state. The mapping is built lazily, in Awake or in the first
 * TriggerState call, whichever comes first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace Blocks
{
    [RequireComponent(typeof(SpriteRenderer))]
    public class StateSprite : MonoBehaviour
    {
        private SpriteRenderer m_spr = null;
        private SpriteRenderer spr
        {
            get => m_spr;
            set => m_spr = value;
        }
        
        [Serializable]
        public struct State
        {
            public string state;
            public Sprite sprite;
        }

        public List<State> states;

        public string curState;
        
        private Dictionary<string, Sprite> stateMapping;

        void Awake()
        {
            if(stateMapping == null) Init();
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate state name, and states[0] throws on an empty list.
        /// curState is reset to the first entry, but the renderer's sprite is not changed here.
        /// </summary>
        void Init()
        {
            m_spr = GetComponent<SpriteRenderer>();
            
            stateMapping = new Dictionary<string, Sprite>();
            foreach (var it in states)
            {
                stateMapping.Add(it.state, it.sprite);
            }

            curState = states[0].state;
            
        }
        
        public void TriggerState(string state)
        {
            Sprite spr = null;

            if (stateMapping == null)
            {
                Init();
            }
            
            // An unknown state is ignored, and both the current state and the sprite stay as they
            // were.
            if (stateMapping.TryGetValue(state, out spr))
            {
                curState = state;
                this.spr.sprite = spr;
            }
        }

        public void SetColor(string hex)
        {
            m_spr.SetColor(hex);
        }
        
        

        /// <summary>
        /// Null means the current state. The mapping must already exist, from Awake or
        /// TriggerState, and an unknown name throws KeyNotFoundException.
        /// </summary>
        public Sprite GetSprite(string state)
        {
            if (state == null)
            {
                state = curState;
            }

            return stateMapping[state];
        }
    }
}
