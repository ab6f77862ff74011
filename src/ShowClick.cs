/*
 * Forwards a pointer click on this GameObject to OnClick, doing nothing when unset.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace RunAwards
{
    internal class ShowClick : MonoBehaviour, IPointerClickHandler
    {
        internal Action OnClick;

        public void OnPointerClick(PointerEventData e)
        {
            OnClick?.Invoke();
        }
    }
}
