/*
 * Keeps a single manager that opens, hides and closes UI panels described by a JSON list of panel
 * records, and it needs Init before any Open so the records, parent transform and loader exist.
 * Open checks the lock and the records, applies the panel's hide and close rules to what is on
 * screen, then asks the loader for the prefab; LoadResourceDone finishes the open whether the
 * loader answers at once or later. Panels named in the new panel's parent list are deactivated and
 * moved from displayDic to hideDic, and panels whose conditions clash are destroyed. Close
 * destroys a panel and then ShowHidePanel brings back any hidden panel that no longer has a
 * displayed child. The "afmenu" panel has no GameObject here and is driven through the FullShiled
 * callbacks and dispatched messages instead.
 */
using UnityEngine;
using System.Collections.Generic;

public class AFUIManager
{
    /// <summary>
    /// Callbacks that stand in for the "afmenu" panel: Open calls the open one with its param, and
    /// Close, CloseAll and conflict closing call the close one.
    /// </summary>
    public delegate void FullShiledOpenImpl(object param);
    public delegate void FullShiledCloseImpl();

    /// <summary>
    /// Created lazily by GetInstance on its first call and kept for the life of the program.
    /// </summary>
    private static AFUIManager instance = null;
    public delegate void OpenCallBack(GameObject go);
    public delegate object LoadResourceDelegate(string url, ZalvaNo.LoadCallback loadCompleted, object param, bool IsSaveFile = false, string manageTag = null, bool needDecode = true);
    private Transform winTransform = null;
    private LoadResourceDelegate LoadResourceFunction;
    private string assetPath;

    /// <summary>
    /// Panel records by name, filled from the JSON in Init or by Add; the other dictionaries index
    /// into it by the same names.
    /// </summary>
    private Dictionary<string, ZalvaNo.AFUIData> panelDataDic = new Dictionary<string, ZalvaNo.AFUIData>();
    /// <summary>
    /// Names of panels whose load has started but not finished; an entry is added before the loader
    /// call and removed at the start of LoadResourceDone.
    /// </summary>
    private List<string> openTaskList = new List<string>();
    /// <summary>
    /// displayDic holds panels on screen and hideDic holds parents deactivated by a child; a name
    /// moves between them but is not meant to stay in both after an open or close finishes.
    /// </summary>
    private Dictionary<string, GameObject> displayDic = new Dictionary<string, GameObject>();
    private Dictionary<string, GameObject> hideDic = new Dictionary<string, GameObject>();
    /// <summary>
    /// While set, Open logs and returns at once; Close and CloseAll still work.
    /// </summary>
    private bool isLocked = false;

    private FullShiledOpenImpl fullShiledOpenImpl = null;
    private FullShiledCloseImpl fullShiledCloseImpl = null;

    private AFUIManager()
    {
    }
    
    public static AFUIManager GetInstance()
    {
        if (instance == null)
        {
            instance = new AFUIManager();
        }

        return instance;
    }

    public void LockPanel()
    {
        isLocked = true;
    }

    public void UnLockPanel()
    {
        isLocked = false;
    }

    /// <summary>
    /// GetJsonString throws if the config text asset is missing, and the parse steps throw on
    /// malformed fields, so a failed Init leaves the record table partly filled.
    /// </summary>
    public void Init(string jsonPath, Transform winTransform, LoadResourceDelegate LoadResourceFunction, string assetPath)
    {
        this.winTransform = winTransform;
        this.LoadResourceFunction = LoadResourceFunction;
        this.assetPath = assetPath;

        JsonData jsonData = JsonMapper.ToObject(GetJsonString(jsonPath));
        InitDataDictionary(jsonData);

    }

    /// <summary>
    /// A name already present is ignored, so with duplicate JSON entries the first one wins.
    /// </summary>
    public void Add(ZalvaNo.AFUIData afPanelData)
    {
        if(!panelDataDic.ContainsKey(afPanelData.name))
        {
            panelDataDic.Add(afPanelData.name, afPanelData);
        }
    }

    public void Delete(string name)
    {
        if(panelDataDic.ContainsKey(name))
        {
            panelDataDic.Remove(name);
        }
    }

    public int GetDisplayPanelCount()
    {
        return displayDic.Count;
    }


    /// <summary>
    /// Scans only displayed panels; hidden panels do not count even if their record sets the flag.
    /// </summary>
    public bool HasStopTaskPanel()
    {
        foreach (string name in displayDic.Keys)
        {
            if (panelDataDic[name].stopTask == true)
            {
                return true;
            }
        }
        return false;
    }


    public bool HasLimitFramePanel()
    {
        foreach(string name in displayDic.Keys)
        {
            if(panelDataDic[name].limitFrame == true)
            {
                return true;
            }
        }
        return false;
    }

	public bool IsPanelDisplay(string name)
	{
		return displayDic.ContainsKey(name);
	}

	public bool IsPanelHide(string name)
	{
		return hideDic.ContainsKey(name);
	}

    /// <summary>
    /// Uses the transform given to Init as the parent of the new panel.
    /// </summary>
    public void Open(string name, object param, OpenCallBack callBack = null, bool save = false, bool delayToHandleOtherUI = false)
    {
        Open(name, param, winTransform, callBack, save, delayToHandleOtherUI);
    }

    public void Open(string name, object param, Transform transform, OpenCallBack callBack = null, bool save = false, bool delayToHandleOtherUI = false)
    {
        if(isLocked == true)
        {
            Debug.Log("界面锁定中，无法打开");
            return;
        }


        // Names with no record are dropped silently, without a log.
        if (!panelDataDic.ContainsKey(name))
        {
            return;
        }

        // A panel already on screen is not opened twice; "afmenu" goes on so its open callback
        // runs again.
        if (displayDic.ContainsKey(name) && !name.Equals("afmenu"))
        {
            return;
        }

        ZalvaNo.AFUIData panelData = panelDataDic[name];

        // With delayToHandleOtherUI, hiding and closing other panels waits until the asset has
        // loaded, so the current screen stays up during the load.
        if (!delayToHandleOtherUI)
        {
            HandleOtherUI(panelData);
        }

        if (name.Equals("afmenu"))
        {
            if (fullShiledOpenImpl != null)
            {
                fullShiledOpenImpl(param);
            }

            // afmenu is stored with a null GameObject, so every later use of it checks the name
            // first and never calls SetActive on it. Opening it again while displayed keeps the entry.
            displayDic[name] = null;

            return;
        }


        OpenParam openParam = new OpenParam();
        openParam.panelData = panelData;
        openParam.param = param;
        openParam.transform = transform;
        openParam.openCallBack = callBack;
        openParam.delayToHandleOtherUI = delayToHandleOtherUI;

        // Registered before the load so CheckWillBeClose on other loads can see this pending
        // panel.
        openTaskList.Add(name);
        // A non-null return is treated as a load that finished at once and is passed straight to
        // LoadResourceDone; otherwise the result is expected through the LoadResourceDone callback
        // given here.
        object ob = LoadResourceFunction(assetPath + panelData.path, LoadResourceDone, openParam, save, null, false);
        if (ob != null)
        {
            LoadResourceDone(ob, openParam);
        }

    }


    public void SetFullShiledOpenImpl(FullShiledOpenImpl openImpl)
    {
        fullShiledOpenImpl = openImpl;
    }
    public void SetFullShiledCloseImpl(FullShiledCloseImpl closeImpl)
    {
        fullShiledCloseImpl = closeImpl;
    }

    /// <summary>
    /// Only displayed panels can be closed this way; a name sitting in hideDic returns without
    /// effect.
    /// </summary>
    public void Close(string name)
    {
        if (!displayDic.ContainsKey(name))
        {
            return;
        }

        if (name.Equals("afmenu"))
        {
            if (fullShiledCloseImpl != null)
            {
                fullShiledCloseImpl();
            }

            displayDic.Remove(name);

            return;
        }


        GameObject.Destroy(displayDic[name]);
        displayDic.Remove(name);

        // Runs after the removal so that the closed panel no longer counts as a displayed child of
        // its parents.
        ShowHidePanel();

        ZalvaNo.MsgDispatch.SendMsg("AFUIManager_ClosePanelSucceed", null, false);
    }

    /// <summary>
    /// Clears both dictionaries without restoring anything or sending close messages, and calls the
    /// close callback whether or not "afmenu" was open.
    /// </summary>
    public void CloseAll()
    {
        foreach (KeyValuePair<string, GameObject> kvp in displayDic)
        {
            GameObject.Destroy(kvp.Value);
        }

        foreach(KeyValuePair<string, GameObject> kvp in hideDic)
        {
            GameObject.Destroy(kvp.Value);
        }

        displayDic.Clear();
        hideDic.Clear();

        if (fullShiledCloseImpl != null)
        {
            fullShiledCloseImpl();
        }
    }

    /// <summary>
    /// Expects a JSON array of objects with Name, Depth, Path, Conditions, Parents, StopTask and
    /// LimitFrame; int.Parse and bool.Parse throw on text that does not parse.
    /// </summary>
    private void InitDataDictionary(JsonData jsonData)
    {
        for (int i = 0; i < jsonData.Count; ++i)
        {
            JsonData subJsonData = jsonData[i];
            ZalvaNo.AFUIData panelData = new ZalvaNo.AFUIData();
            panelData.name = subJsonData["Name"].ToString();
            panelData.depth = int.Parse(subJsonData["Depth"].ToString());
            panelData.path = subJsonData["Path"].ToString();
            panelData.conditionList = JsonToAFConditionList(subJsonData["Conditions"]);
            panelData.parentList = JsonToParentList(subJsonData["Parents"]);
            panelData.stopTask = bool.Parse(subJsonData["StopTask"].ToString());
            panelData.limitFrame = bool.Parse(subJsonData["LimitFrame"].ToString());

            Add(panelData);
        }
    }

    private List<ZalvaNo.AFUICondition> JsonToAFConditionList(JsonData jsonData)
    {
        List<ZalvaNo.AFUICondition> conditionList = new List<ZalvaNo.AFUICondition>();
        for(int i = 0; i < jsonData.Count; ++i)
        {
            JsonData subJsonData = jsonData[i];
            ZalvaNo.AFUICondition condition = new ZalvaNo.AFUICondition();
            condition.conditionType = int.Parse(subJsonData["ConditionType"].ToString());
            condition.value = int.Parse(subJsonData["Value"].ToString());
            condition.compareType = subJsonData["CompareType"].ToString();

            conditionList.Add(condition);
        }

        return conditionList;
    }

    private List<string> JsonToParentList(JsonData jsonData)
    {
        List<string> parentList = new List<string>();
        for(int i = 0; i < jsonData.Count; ++i)
        {
            parentList.Add(jsonData[i].ToString());
        }

        return parentList;
    }

    /// <summary>
    /// Removing the task first means a failed or skipped load never leaves the name pending.
    /// </summary>
    private void LoadResourceDone(object retval, object param)
    {
        OpenParam open = (OpenParam)param;

        openTaskList.Remove(open.panelData.name);

        Object asset = retval as Object;
        if (asset == null)
        {
            return;
        }

        // Drops this panel if a still-loading panel's conditions would close it, so the later open
        // does not destroy it right after creation.
        if (CheckWillBeClose(open))
        {
            return;
        }

        if (open.delayToHandleOtherUI)
        {
            HandleOtherUI(open.panelData);
        }

        // Returns null when the same name reached displayDic first, as when it was opened twice
        // during one load.
        GameObject obj = CreatePanel(open, asset);
        if (obj == null)
        {
            return;
        }

        // Panels with an AFUI component receive the param given to Open before the caller's
        // callback runs.
        ZalvaNo.AFUI afUI = obj.GetComponent<ZalvaNo.AFUI>();
        if (afUI != null)
        {
            afUI.AFUIInit(open.param);
        }

        if (open.openCallBack != null)
        {
            open.openCallBack(obj);
        }

        ZalvaNo.MsgDispatch.SendMsg("AFUIManager_OpenPanelSucceed", null, false);
    }


    /// <summary>
    /// Tests each pending panel against the loaded one; for example, pending A with condition type
    /// 2 value 3 "&lt;" and loaded B with type 2 value 5 gives 3 &lt; 5, so B is not created.
    /// </summary>
    private bool CheckWillBeClose(OpenParam op)
    {
        for (int i = 0; i < openTaskList.Count; ++i)
        {
            string name = openTaskList[i];
            ZalvaNo.AFUIData panelData = panelDataDic[name];

            if (IsNeedToBeClose(panelData, op.panelData))
            {
                return true;
            }
        }

        return false;
    }

    private GameObject CreatePanel(OpenParam op, Object asset)
    {
        GameObject obj = Object.Instantiate(asset) as GameObject;
        if (obj == null)
        {
            Debug.Log("Instantiate asset result is null!");
            return null;
        }

        // The instance is placed under the requested transform with unit scale and zero local
        // position, so prefab offsets relative to the parent are reset.
        obj.transform.parent = op.transform;
        obj.transform.localScale = Vector3.one;
        obj.transform.localPosition = Vector3.zero;

        if(op.panelData == null)
        {
            Debug.Log("op.panelData is null");
            return null;
        }

        if(op.panelData.name == null)
        {
            Debug.Log("op.panelData.name is null");
            return null;
        }

        if (displayDic.ContainsKey(op.panelData.name))
        {
            Debug.Log("一个name为:" + op.panelData.name + "的界面已存在");
            GameObject.Destroy(obj);
            return null;
        }

        if (!displayDic.ContainsKey(op.panelData.name))
        {
            displayDic.Add(op.panelData.name, obj);
        }
        return obj;
    }

    /// <summary>
    /// Parent panels are checked first, so a panel that is both a parent and in conflict is hidden
    /// rather than destroyed.
    /// </summary>
    private void HandleOtherUI(ZalvaNo.AFUIData selfData)
    {
        List<string> removeList = new List<string>();

        foreach (KeyValuePair<string, GameObject> kvp in displayDic)
        {
            ZalvaNo.AFUIData panelData = panelDataDic[kvp.Key];

            if (IsParentUI(selfData, panelData))
            {
                if (panelData.name.Equals("afmenu"))
                {
                    ZalvaNo.MsgDispatch.SendMsg("AFUIManager_HideAFMenu", null, true);
                }
                else
                {
                    kvp.Value.SetActive(false);
                }

                // A panel opened again while hidden replaces its hidden copy.
                if (hideDic.ContainsKey(kvp.Key))
                {
                    GameObject.Destroy(hideDic[kvp.Key]);
                }
                // The hidden copy keeps the panel's name so ShowHidePanel can restore it later.
                hideDic[kvp.Key] = kvp.Value;

                if (!removeList.Contains(kvp.Key))
                {
                    removeList.Add(kvp.Key);
                }
                
            }
            else if (IsNeedToBeClose(selfData, panelData))
            {
                if(panelData.name.Equals("afmenu"))
                {
                    if(fullShiledCloseImpl != null)
                    {
                        fullShiledCloseImpl();
                    }
                }
                else
                {
                    GameObject.Destroy(kvp.Value);
                }

                if (!removeList.Contains(kvp.Key))
                {
                    removeList.Add(kvp.Key);
                }
            }
        }

        // Removal waits until after the loop because displayDic cannot change while it is being
        // enumerated.
        for (int i = 0; i < removeList.Count; ++i)
        {
            displayDic.Remove(removeList[i]);
        }
    }

    private bool IsParentUI(ZalvaNo.AFUIData self, ZalvaNo.AFUIData target)
    {
        return self.parentList.Contains(target.name);
    }

    /// <summary>
    /// Closes the target when any one of self's conditions matches, so the conditions act as an OR.
    /// </summary>
    private bool IsNeedToBeClose(ZalvaNo.AFUIData self, ZalvaNo.AFUIData target)
    {
        List<ZalvaNo.AFUICondition> conditionList = self.conditionList;

        for (int i = 0; i < conditionList.Count; ++i)
        {
            if (IsConditionSatisfy(conditionList[i], target))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A condition type that the target lacks never matches, so panels with no shared condition
    /// types never close each other.
    /// </summary>
    private bool IsConditionSatisfy(ZalvaNo.AFUICondition selfCondition, ZalvaNo.AFUIData target)
    {
        ZalvaNo.AFUICondition targetCondition = TryGetCondition(target, selfCondition.conditionType);

        if (targetCondition == null)
        {
            return false;
        }

        return IsCompareSatisfy(selfCondition, targetCondition);
    }

    /// <summary>
    /// Returns the first condition of the type; later ones of the same type are not consulted.
    /// </summary>
    private ZalvaNo.AFUICondition TryGetCondition(ZalvaNo.AFUIData target, int conditionType)
    {
        List<ZalvaNo.AFUICondition> targetConditionList = target.conditionList;
        for (int i = 0; i < targetConditionList.Count; ++i)
        {
            ZalvaNo.AFUICondition condition = targetConditionList[i];
            if (condition.conditionType == conditionType)
            {
                return condition;
            }
        }

        return null;
    }

    /// <summary>
    /// Always reads self's value on the left with self's operator; for self 5 "&gt;=" and target 5
    /// the result is true, while the target's own compareType is not used.
    /// </summary>
    private bool IsCompareSatisfy(ZalvaNo.AFUICondition selfCondition, ZalvaNo.AFUICondition targetCondition)
    {
        int selfValue = selfCondition.value;
        int targetValue = targetCondition.value;
        string compareType = selfCondition.compareType;

        switch (compareType)
        {
            case ">":
                return selfValue > targetValue;
            case ">=":
                return selfValue >= targetValue;
            case "<":
                return selfValue < targetValue;
            case "<=":
                return selfValue <= targetValue;
            case "==":
                return selfValue == targetValue;
            case "!=":
                return selfValue != targetValue;
            // "<>" is accepted but never matches.
            case "<>":
                return false;
            default:
                Debug.Log("AFUIManager : Illegal compareType :" + compareType);
                return false;
        }



    }

    /// <summary>
    /// A displayed panel counts as a child when its parentList names this parent.
    /// </summary>
    private bool HasChildInDisplay(ZalvaNo.AFUIData parent)
    {
        foreach (KeyValuePair<string, GameObject> kvp in displayDic)
        {
            ZalvaNo.AFUIData panelData = panelDataDic[kvp.Key];

            if (IsParentUI(panelData, parent))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A parent with two displayed children stays hidden until both are closed, since each close
    /// rechecks every hidden entry.
    /// </summary>
    private void ShowHidePanel()
    {
        List<string> removeList = new List<string>();

        foreach (KeyValuePair<string, GameObject> kvp in hideDic)
        {
            ZalvaNo.AFUIData panelData = panelDataDic[kvp.Key];
            if (!HasChildInDisplay(panelData))
            {
                // A panel opened again while hidden is on display already, so its hidden copy goes.
                if (displayDic.ContainsKey(kvp.Key))
                {
                    GameObject.Destroy(kvp.Value);
                    removeList.Add(kvp.Key);
                    continue;
                }

                if (kvp.Key.Equals("afmenu"))
                {
                    ZalvaNo.MsgDispatch.SendMsg("AFUIManager_ShowAFMenu", null, true);
                }
                else
                {
                    kvp.Value.SetActive(true);
                }

                // The restored entry keeps its GameObject, so a later open hides the same instance
                // again instead of reloading it.
                displayDic.Add(kvp.Key, kvp.Value);
                removeList.Add(kvp.Key);
            }

        }


        // Deferred removal again, because hideDic is the collection being enumerated above.
        removeList.ForEach((x) => hideDic.Remove(x));

    }

    /// <summary>
    /// The url is a Resources path with no file extension, loaded synchronously as a TextAsset.
    /// </summary>
    private static string GetJsonString(string url)
    {
        TextAsset configText = Resources.Load(url, typeof(TextAsset)) as TextAsset;
        if (configText == null)
        {
            throw new System.Exception("Load TextAsset Fail  " + url);
        }
        return configText.text;
    }

    /// <summary>
    /// Carries one open request through the load so LoadResourceDone knows the panel, param, parent
    /// and callback to use.
    /// </summary>
    public class OpenParam
    {
        public ZalvaNo.AFUIData panelData;
        public object param;
        public Transform transform;
        public OpenCallBack openCallBack;
        public bool delayToHandleOtherUI;
    }
}
