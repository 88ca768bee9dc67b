/*
 * Once the chat input has been opened, the chat stays shown, even while disabled, until the native
 * chat hides.
 */
namespace CyriBex.Core;

internal sealed class ChatVisibility
{
    bool _opened;

    internal bool Show(bool enabled,bool nativeVisible,bool inputOpen)
    {
        if(!nativeVisible)_opened=false;
        else if(inputOpen)_opened=true;
        return nativeVisible&&(enabled||_opened);
    }

    internal void Reset()=>_opened=false;
}
