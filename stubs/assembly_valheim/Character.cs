// Stand-in for the game's Character (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public ZNetView m_nview;
    public ZSyncAnimation m_zanim;
    public Animator m_animator;
    public BaseAI m_baseAI;
    public SEMan m_seman;
    public float m_swimDepth;
    public float m_health = 100f;
    public int m_level = 1;
    public bool m_tamed;
    public bool m_boss;
    public float m_liquidLevel = -10000f;
    public Vector3 m_currentVel;
    public bool m_onGround = true;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    // Drives the steps CharacterPathProbe times (CustomFixedUpdate -> the steps).
    protected virtual void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    public virtual void CustomFixedUpdate(float fixedDeltaTime)
    {
        CalculateLiquidDepth();
        UpdateGroundTilt(fixedDeltaTime);
        UpdateWater(fixedDeltaTime);
        UpdateContinousEffects();
        UpdateHeatEffects(fixedDeltaTime);
        UpdateLookTransition(fixedDeltaTime);
        SetVisible(true);
        UpdateWalking(fixedDeltaTime);
    }

    public void CalculateLiquidDepth()
    {
    }

    // CharacterStepCaches: ldarg.0 + get_transform, Animator.SetFloat(int,float).
    public void UpdateGroundTilt(float dt)
    {
        Vector3 up = transform.up;
        if (m_animator != null) m_animator.SetFloat(0, up.y);
    }

    public void UpdateWater(float dt)
    {
    }

    public void UpdateContinousEffects()
    {
    }

    public void UpdateHeatEffects(float dt)
    {
    }

    public void UpdateLookTransition(float dt)
    {
    }

    public void SetVisible(bool visible)
    {
    }

    // CharacterStepCaches: ldarg.0 + get_transform, ZSyncAnimation.SetBool(int,bool); VppParityA: one Quaternion.LookRotation(Vector3).
    public void UpdateWalking(float dt)
    {
        if (m_zanim != null) m_zanim.SetBool(0, false);
        if (m_currentVel.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(m_currentVel);
    }

    // CollisionContactsReuse: reads Collision.contacts.
    private void OnCollisionStay(Collision collision)
    {
        ContactPoint[] contacts = collision.contacts;
    }

    /// <summary>
    /// Empty here; in the game this RPC applies the incoming hit.
    /// </summary>
    public void RPC_Damage(long sender, HitData hit)
    {
    }

    public void CheckDeath()
    {
    }

    public bool IsOwner()
    {
        return m_nview != null && m_nview.IsOwner();
    }

    public virtual bool IsPlayer()
    {
        return false;
    }

    public bool IsTamed()
    {
        return m_tamed;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public virtual bool IsDead()
    {
        return false;
    }

    public BaseAI GetBaseAI()
    {
        return m_baseAI;
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public float GetLiquidLevel()
    {
        return m_liquidLevel;
    }

    public ZDOID GetZDOID()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    }

    public Vector3 GetCenterPoint()
    {
        return transform.position;
    }

    /// <summary>
    /// Fixed at 0.5 here, while the game's returns its capsule collider's radius.
    /// </summary>
    public float GetRadius()
    {
        return 0.5f;
    }

    public int GetLevel()
    {
        return m_level;
    }

    public bool IsOnGround()
    {
        return m_onGround;
    }

    public bool IsStaggering()
    {
        return false;
    }

    public void SetLevel(int level)
    {
        m_level = level;
    }

    public float GetHealth()
    {
        return m_health;
    }

    public void SetHealth(float health)
    {
        m_health = health;
    }

    public Vector3 GetVelocity()
    {
        return m_currentVel;
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }
}
