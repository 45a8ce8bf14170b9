/*
 * Keeps player-level account state: friend lists, experience with a level derived from it, and a
 * stamina pool that regenerates over time. The level is recomputed from exp on each read and
 * drives the stamina, cost and friend caps through Status.LevelToValue. Stamina can be reserved:
 * the reservation lowers the visible stamina at once but is taken from the stored amount only by
 * SubmitReserveStamina, which StartAdventure calls, while AddStamina drops any pending
 * reservation. Both the constructor and OnDeserialization run Init so the friend lists exist after
 * either path.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

[Serializable]
public class PlayerStatus : IDeserializationCallback
{
    void IDeserializationCallback.OnDeserialization(object sender)
    {
        Init();
    }

    public List<string> friends;
    public List<string> approval_friends;
    private float _vexp;
    private int _exp;
    private int _max_monster_box_num = INIT_MONSTER_BOX_NUM;

    /// <summary>
    /// Not serialized, so a pending reservation is lost when the object is saved and restored.
    /// </summary>
    [NonSerialized]
    private int _reserve_stamina;
    private int _stamina;
    /// <summary>
    /// Start of the current regeneration interval; CheckStaminaTime advances it only in whole
    /// 3-minute steps.
    /// </summary>
    private DateTime last_add_stamina_time = DateTime.Now;

    /// <summary>
    /// Starts with full stamina for the level that exp 0 gives, and starts the regeneration clock
    /// now.
    /// </summary>
    public PlayerStatus()
    {
        _stamina = max_stamina;
        ResetStaminaTime();
        
        Init();
    }

    public int lv {
        get {
            return Status.ExpToLevel(_exp);
        }
    }
    public float vexp {
        get { return _vexp; }
        set {
            _vexp = value;
        }
    }
    public int exp {
        get { return _exp; }
        set { _exp = value; }
    }

    
    private const int LV1_STAMINA = 20;
    private const int LV100_STAMINA = 66;
	private const int LV1_COST = 40;
	private const int LV100_COST = 90;
    private const int LV1_FRIEND_NUM = 20;
    private const int LV100_FRIEND_NUM = 35;
    private const int MAX_FRIEND_NUM = 100;
    
    private const int INIT_MONSTER_BOX_NUM = 30;
    private const int ADD_MONSTER_BOX_NUM = 5;
    
    
    public int max_monster_box_num
    {
        get { return _max_monster_box_num; }
    }
    
    public void AddMaxMonsterBoxNum()
    {
        _max_monster_box_num += ADD_MONSTER_BOX_NUM;
    }


    public int max_friend_num
    {
        get {
            // Derived from the level, then capped at MAX_FRIEND_NUM.
            int max_friend_num = Status.LevelToValue( 0, lv, 1000, LV1_FRIEND_NUM, 350);
            if( MAX_FRIEND_NUM < max_friend_num ) {
                max_friend_num = MAX_FRIEND_NUM;
            }
            return max_friend_num;
        }
    }
    
    
    
    
    
    /// <summary>
    /// Progress past the current level's threshold: if LevelToExp gives 100 for this level and exp
    /// is 160, the result is 60.
    /// </summary>
    public int exp_in_lv {
        get {
            int l = lv;
            int e1 = Status.LevelToExp(l);
            return exp - e1;
        }
    }
    /// <summary>
    /// Width of the current level: with thresholds 100 and 250 for this level and the next, it is
    /// 150.
    /// </summary>
    public int max_exp_in_lv {
        get {
            int l = lv;
            int e1 = Status.LevelToExp(l);
            int e2 = Status.LevelToExp(l + 1);
            return e2 - e1;
        }
    }
    public int max_cost {
        get {
	     return Status.LevelToValue(0, lv, 1000, LV1_COST, 900);
        }
    }
    public int reserve_stamina
    {
        get { return _reserve_stamina; }
        set { _reserve_stamina = value; }
    }
    public int stamina {
        // Visible stamina excludes the reservation: 30 stored with 10 reserved reads as 20 until
        // the reservation is submitted or dropped.
        get { return _stamina - _reserve_stamina; }
    }
    public int max_stamina {
        get {
            return Status.LevelToValue(0, lv, 1000, LV1_STAMINA, 660);
        }
    }
    public void AddStamina(int plus_stamina)
    {
		// Clears any reservation before adding, then caps the stored amount at max_stamina.
		reserve_stamina = 0;
        _stamina += plus_stamina;
        if (max_stamina < _stamina) {
            _stamina = max_stamina;
        }
    }
    public void ResetStaminaTime()
    {
        last_add_stamina_time = DateTime.Now;
        Debug.Log("ResetStaminaTime:" + last_add_stamina_time);
    }
    public void CheckStaminaTime()
    {
        // Grants one stamina per full three minutes and moves the clock forward only by the time
        // used, so the remainder carries over. After 10 minutes 40 seconds it adds 3 and advances
        // 9 minutes, leaving 1 minute 40 seconds; a current time earlier than the stored one
        // yields no gain.
        TimeSpan ts = (DateTime.Now - last_add_stamina_time);
        int add_stamina = (((int)ts.TotalMinutes) / 3);
        
        
        if (0 < add_stamina) {
            AddStamina(add_stamina);
            
            TimeSpan ts_stock;
            ts_stock = new TimeSpan();
            ts_stock = new TimeSpan(0,add_stamina * 3,0);
            last_add_stamina_time += ts_stock;
            Debug.Log("CheckStaminaTime:" + 
                        last_add_stamina_time + 
                        ", " + 
                        add_stamina
                        )
                        ;
        }
    }
    public void AllCureStamina()
    {
        // Adding max_stamina and then capping fills the pool, and restarting the clock keeps
        // earlier elapsed time from being counted later.
        AddStamina(max_stamina);
        ResetStaminaTime();
    }

    void Init()
    {
        if (friends == null) {
            friends = new List<string>();
        }
        if (approval_friends == null) {
            approval_friends = new List<string>();
        }
    }
    
    public void StartAdventure()
    {
        vexp = 0;
        SubmitReserveStamina();
    }
    public void FinishAdventure( bool clear_flag )
    {
    }
	
	
	public void SubmitReserveStamina()
	{
	    // Commits the reservation by taking it from the stored stamina.
	    _stamina -= reserve_stamina;
	    reserve_stamina = 0;
	}
}
