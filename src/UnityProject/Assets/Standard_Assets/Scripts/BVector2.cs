/*
 * Holds a grid coordinate as two bytes (0 to 255) plus an overflow flag. Every constructor call
 * and every arithmetic operator goes through the range check, so any result outside 0..255 on
 * either axis becomes (0,0) with overflow set rather than wrapping. Conversions to Unity vectors
 * map y onto the z axis of Vector3, and conversions back truncate float components toward zero
 * before the same check.
 */
using UnityEngine;
using System.Security.Cryptography;

public struct BVector2
{
    public byte x;
    public byte y;
    /// <summary>
    /// Set only by the constructor. It lets the over value be told apart from zero even though both
    /// hold (0,0).
    /// </summary>
    private bool _over;
    
    public BVector2(int x, int y)
    {
        this._over = false;
        this.x = this.y = 0;
        // Example: (300, 5) fails the x test, so x and y stay 0 and _over is true; (255, 0) passes
        // and is stored as-is.
        if (x < 0 || 255 < x ||
            y < 0 || 255 < y)
        {
            _over = true;
        }
        else
        {
            this.x = (byte)x;
            this.y = (byte)y;
        }
    }
    
    public bool overflow
    {
        get
        {
            return _over;
        }
    }
    
    public static BVector2 zero
    {
        get
        {
            return new BVector2(0, 0);
        }
    }
    public static BVector2 over
    {
        get
        {
            return new BVector2(-1, -1);
        }
    }
    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }
        if (obj is BVector2)
        {
            BVector2 v = (BVector2)obj;
            // The overflow flag takes part in equality, so BVector2.over never equals
            // BVector2.zero.
            return v.x == x && v.y == y && this.overflow == v.overflow;
        }
        return false;
    }
    public override int GetHashCode()
    {
        // Packs x, y and the flag into distinct ranges: (3,4) gives 3*256+4 = 772, and any
        // overflowed value adds 65536.
        return x * 256 + y + (65536 * (overflow ? 1 : 0));
    }
    public override string ToString()
    {
        return "x: " + x + ", y:" + y;
    }

    public static bool operator ==(BVector2 v1, BVector2 v2)
    {
        return v1.x == v2.x && v1.y == v2.y && v1.overflow == v2.overflow;
    }
    public static bool operator !=(BVector2 v1, BVector2 v2)
    {
        return (v1 == v2) == false;
    }
    public static BVector2 operator +(BVector2 v1, BVector2 v2)
    {
        // Byte fields widen to int before adding, so 200+100 gives 300 and yields an overflowed
        // result instead of wrapping to 44.
        return new BVector2(v1.x + v2.x, v1.y + v2.y);
    }
    public static BVector2 operator +(BVector2 v1, Vector2 v2)
    {
        return new BVector2(v1.x + (int)v2.x, v1.y + (int)v2.y);
    }
    public static BVector2 operator -(BVector2 v1, BVector2 v2)
    {
        return new BVector2(v1.x - v2.x, v1.y - v2.y);
    }
    public static BVector2 operator -(BVector2 v1, Vector2 v2)
    {
        return new BVector2(v1.x - (int)v2.x, v1.y - (int)v2.y);
    }
    
    public static BVector2 operator *(BVector2 v1, float b)
    {
        // Each axis is scaled and rounded separately: (3,5)*0.5 gives RoundToInt(1.5)=2 and
        // RoundToInt(2.5)=2, since Mathf.RoundToInt rounds halves to even.
        return new BVector2(Mathf.RoundToInt(v1.x * b), Mathf.RoundToInt(v1.y * b));
    }
    public static BVector2 operator /(BVector2 v1, float b)
    {
        // Dividing by exactly zero returns zero (not flagged) instead of an overflowed or infinite
        // result.
        if (b == 0)
        {
            return BVector2.zero;
        }
        return new BVector2(Mathf.RoundToInt(v1.x / b), Mathf.RoundToInt(v1.y / b));
    }

    public static implicit operator Vector2(BVector2 vec)
    {
        return new Vector2(vec.x, vec.y);
    }
    public static implicit operator Vector3(BVector2 vec)
    {
        return new Vector3(vec.x, 0, vec.y);
    }

    public static implicit operator BVector2(Vector2 vec)
    {
        // The (int) cast truncates toward zero, so -0.5 becomes 0 and is accepted, while -1.0
        // becomes -1 and overflows.
        return new BVector2((int)vec.x, (int)vec.y);
    }
    public static implicit operator BVector2(Vector3 vec)
    {
        return new BVector2((int)vec.x, (int)vec.z);
    }
}
