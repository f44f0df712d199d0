// Stand-in for UnityEngine.EventSystems' pointer handler interfaces, PointerEventData and
// StandaloneInputModule (UnityEngine.UI).
namespace UnityEngine.EventSystems
{
    /// <summary>Data of one pointer event.</summary>
    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem)
        {
        }
    }

    /// <summary>Receives the pointer entering the object or a child.</summary>
    public interface IPointerEnterHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    /// <summary>Receives the pointer leaving the object and its children.</summary>
    public interface IPointerExitHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    /// <summary>Receives a press on the object.</summary>
    public interface IPointerDownHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    /// <summary>Receives the release of a press that began on the object.</summary>
    public interface IPointerUpHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    /// <summary>Receives a press and release on the object.</summary>
    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    /// <summary>Marks the scene's mouse and keyboard input module (the EventSystem does the processing).</summary>
    public class StandaloneInputModule : MonoBehaviour
    {
    }
}
