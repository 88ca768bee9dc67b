/*
 * Turns left-button presses and clicks on a camp name label into title-party calls. Press and
 * release pass true or false to TitleParty.CampNamePressed. A full click, when CharacterSelect
 * allows selection, records the camp click and selects this member's profile.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace CyriBex.Core
{
    internal sealed class CampNameClick : MonoBehaviour, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler
    {
        internal FejdStartup Menu;
        internal TitleParty.PartyMember Member;

        public void OnPointerDown(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left && CharacterSelect.CanSelect(Menu))
                TitleParty.CampNamePressed(true);
        }

        public void OnPointerUp(PointerEventData e)
        {
            // Release clears the pressed state without checking CanSelect, so a press made while
            // selection was allowed is still released if that changes.
            if (e.button == PointerEventData.InputButton.Left)
                TitleParty.CampNamePressed(false);
        }

        public void OnPointerClick(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left || !CharacterSelect.CanSelect(Menu))
                return;

            TitleParty.CampClicked();
            CharacterSelect.Select(Menu, Member.Profile, true, 1);
        }
    }
}
