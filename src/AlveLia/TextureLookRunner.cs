/*
 * Calls TextureLook.Tick every frame, logging only the first three exceptions it throws and
 * silently swallowing the rest.
 */
using System;
using UnityEngine;

namespace AlveLia {

    internal sealed class TextureLookRunner : MonoBehaviour {
        private int _faults;

        private void Update() {
            try {
                TextureLook.Tick();
            } catch (Exception e) {
                if (_faults++ < 3) Debug.LogWarning("Texture look: " + e.Message);
            }
        }
    }
}
