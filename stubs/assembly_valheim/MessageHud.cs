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

    // Once the queue is empty, the new logs are summed up to the local player (UnlockMsgRespawnGuard holds this without one).
    private void UpdateUnlockMsg(float dt)
    {
        if (m_unlockMsgCount > 0 && m_unlockMsgQueue.Count == 0)
        {
            Player.m_localPlayer.Message(MessageType.TopLeft, m_unlockMsgCount + " new log(s)");
            m_unlockMsgCount = 0;
        }
    }
}
