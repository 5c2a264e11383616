/*
 * Eases a button's scale to 0.965 while it is pressed and interactable, and back to 1 on release
 * or exit. The frame-rate-independent exponential smoothing uses unscaled time, so it also runs
 * while paused.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
namespace Jaltador
{
    public sealed class InteractionFeedback:MonoBehaviour,IPointerDownHandler,IPointerUpHandler,IPointerExitHandler
    {
        Vector3 target=Vector3.one;
        public void OnPointerDown(PointerEventData e){if(GetComponent<Button>().interactable)target=Vector3.one*.965f;}
        public void OnPointerUp(PointerEventData e){target=Vector3.one;}
        public void OnPointerExit(PointerEventData e){target=Vector3.one;}
        void Update(){transform.localScale=Vector3.Lerp(transform.localScale,target,1f-Mathf.Exp(-24f*Time.unscaledDeltaTime));}
    }
}
