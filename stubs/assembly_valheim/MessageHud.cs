// Stand-in for the game's MessageHud (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;
    private int m_unlockMsgCount;
    private Queue<string> m_unlockMsgQueue = new Queue<string>();

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        UpdateUnlockMsg(Time.deltaTime);
    }

    private void UpdateUnlockMsg(float dt)
    {
    }
}
