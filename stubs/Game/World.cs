/*
 * A stand-in for the rest of the game that the plug-in reads, not the game's: the network view
 * (no network: every view is valid and the local player owns its own), the screens whose being
 * open stops a hand swap (the host opens one by setting its flag), the animation event that
 * makes the current attack strike, and components that only need to exist.
 */
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public bool IsValid() { return true; }

    public bool IsOwner() { return ReferenceEquals(GetComponent<Player>(), Player.m_localPlayer); }
}

public class CharacterAnimEvent : MonoBehaviour
{
    /// <summary>
    /// The swing's hit event, sent by the animation to the animator's GameObject.
    /// </summary>
    private void OnAttackTrigger()
    {
        var character = GetComponent<Humanoid>();
        if (character && character.m_currentAttack != null) character.m_currentAttack.OnAttackTrigger();
    }
}

public class VisEquipment : MonoBehaviour
{
    // Shows sheathed weapons on the back; the stand-in draws nothing.
    private void SetBackEquipped(ItemDrop.ItemData leftItem, ItemDrop.ItemData rightItem) { }
}

public class BaseAI : MonoBehaviour { }

public class ZSyncAnimation : MonoBehaviour { }

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1 }
}

/// <summary>
/// A screen that stops a hand swap while open; each screen type has its own flag.
/// </summary>
public class Screen<T> : MonoBehaviour
{
    public static bool m_visible;

    public static bool IsVisible() { return m_visible; }
}

public class InventoryGui : Screen<InventoryGui> { }

public class Menu : Screen<Menu> { }

public class Console : Screen<Console> { }

public class TextInput : Screen<TextInput> { }

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    private void Awake() { instance = this; }

    public bool HasFocus() { return m_focused; }
}
