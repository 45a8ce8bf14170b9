/*
 * A list of statuses that assigns each newly added status a sequential code and registers it in
 * Data.bookstatuses.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public class Statuses : List<Status>
{
	private long code = 0;
	public Statuses()
    {
        
	}
    public void Add(Status status)
    {
        if (status == null)
        {
            return;
        }
        if (status.code == 0)
        {
            // Only a status whose code is 0 gets one, so one that already has a code keeps it.
            status.code = ++code;
        }
		base.Add(status);

        // 図鑑登録
		if (Data.bookstatuses == null)
		{
			Data.bookstatuses = new BookStatuses();
		}
        Data.bookstatuses.Add(status, true);
    }
	
    public bool ContainsNo(int no)
	{
		foreach (Status status in this)
		{
			if (status.no == no)
			{
				return true;
			}
		}
		return false;
	}
}
