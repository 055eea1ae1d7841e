/*
 * Declares a MonoBehaviour base whose virtual init hook takes an untyped parameter and does
 * nothing by default. It also declares plain data classes for UI entries and their conditions.
 */
using UnityEngine;
using System.Collections.Generic;

namespace ZalvaNo
{
    public class AFUI:MonoBehaviour
    {	
		public virtual void AFUIInit(object param)
        {
            
        }
    }	
	
	public class AFUIData
    {
        public string name;
        public int depth;
        public string path;
        public bool stopTask;
        public bool limitFrame;
        /// <summary>
        /// Both lists start empty rather than null.
        /// </summary>
        public List<AFUICondition> conditionList = new List<AFUICondition>();
        public List<string> parentList = new List<string>();
    }

    public class AFUICondition
    {
        public int conditionType;
        public int value;
        public string compareType;
    }	
}
