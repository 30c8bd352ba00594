// Stand-in for Valheim's MessageHud, not the real game: nothing is drawn; each message shown is
// handed to whoever listens (the host prints them).
using System;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft,
        Center
    }

    public static MessageHud instance;

    public static event Action<MessageType, string> MessageShown;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void ShowMessage(MessageType type, string text)
    {
        MessageShown?.Invoke(type, text);
    }
}
