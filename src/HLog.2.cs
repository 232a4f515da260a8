/*
 * Marks a game object with a single public integer, order.
 */
using UnityEngine;

namespace BetterStoves
{
    public class HLog : MonoBehaviour
    {
        public int order;
    }
}
