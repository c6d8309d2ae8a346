/*
 * Base component for views that UIManager opens, finds by type and closes.
 */
using UnityEngine;

namespace Blocks.UI
{
    public class UIBaseView : MonoBehaviour
    {
    }
}
