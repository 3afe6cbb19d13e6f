/*
 * Stand-in for the host game's UI: windows that only know whether they are open and what they
 * show, the inspect rule that picks a window from the entity's components, and a tech tree with
 * one node per tech.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ManualBehaviour : MonoBehaviour
{
    public bool active;
    /// <summary>
    /// Opening and closing here only flip the flag, unlike the game, where they also run the
    /// window's own open or close code and show or hide it.
    /// </summary>
    public void _Open() { active = true; }
    public void _Close() { active = false; }
}

public class UIAssemblerWindow : ManualBehaviour
{
    public int assemblerId;
    public PlanetFactory factory;
    public FactorySystem factorySystem;

    /// <summary>Sets the chosen recipe on the window's assembler.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnRecipePickerReturn(RecipeProto recipe)
    {
        if (factorySystem == null || assemblerId <= 0) return;
        factorySystem.assemblerPool[assemblerId].SetRecipe(recipe != null ? recipe.ID : 0, factory.entitySignPool);
    }
}

public class UIStorageWindow : ManualBehaviour { public int storageId; }
public class UIMinerWindow : ManualBehaviour { }
public class UIStationWindow : ManualBehaviour { }
public class UILabWindow : ManualBehaviour { }

public class UIDispenserWindow : ManualBehaviour
{
    private int _dispenserId;
    public int dispenserId => _dispenserId;
    public PlanetFactory factory;
    public PlanetTransport transport;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnGuessFilterButtonClick(int obj)
    {
        DispenserComponent d = transport?.dispenserPool[_dispenserId];
        d?.GuessFilter(factory);
    }
}

public class UIControlPanelDispenserInspector : ManualBehaviour
{
    public int dispenserId;
    public PlanetFactory factory;
    public PlanetTransport transport;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnGuessFilterButtonClick(int obj)
    {
        DispenserComponent d = transport?.dispenserPool[dispenserId];
        d?.GuessFilter(factory);
    }
}

public class UITechNode
{
    public TechProto techProto;
    public Text titleText = new Text(), titleText2 = new Text(), techDescText = new Text(), unlockText = new Text();
    public Image techIcon = new Image();
    public RectTransform panelRect = new RectTransform();
}

public class UITechTree : ManualBehaviour
{
    public int page;
    public Dictionary<int, UITechNode> nodes = new Dictionary<int, UITechNode>();
    public UITechNode selected;
    public RectTransform graphGroup1 = new RectTransform();

    public void Build()
    {
        nodes.Clear();
        foreach (TechProto t in LDB.techs.dataArray)
        {
            if (t == null) continue;
            var n = new UITechNode { techProto = t };
            n.titleText.text = t.name;
            n.titleText2.text = "Lv" + t.Level;
            n.techDescText.text = t.description;
            n.unlockText.text = t.UnlockFunctionText(new System.Text.StringBuilder());
            n.techIcon.sprite = t.iconSprite;
            n.panelRect.anchoredPosition = t.Position * 100f;
            nodes[t.ID] = n;
        }
    }

    public void SelectTech(int id)
    {
        if (nodes.TryGetValue(id, out UITechNode n)) { selected = n; page = n.techProto.page; }
    }
}

public class UIGame : ManualBehaviour
{
    public UIAssemblerWindow assemblerWindow = new UIAssemblerWindow();
    public UIStorageWindow storageWindow = new UIStorageWindow();
    public UIDispenserWindow dispenserWindow = new UIDispenserWindow();
    public UIMinerWindow minerWindow = new UIMinerWindow();
    public UIStationWindow stationWindow = new UIStationWindow();
    public UILabWindow labWindow = new UILabWindow();
    public UITechTree techTree = new UITechTree();

    public void OpenTechTree() { techTree.Build(); techTree._Open(); }

    public void ShutAllFunctionWindow()
    {
        foreach (ManualBehaviour w in new ManualBehaviour[] { assemblerWindow, storageWindow, dispenserWindow, minerWindow, stationWindow, labWindow })
            w._Close();
    }

    public void OpenAssemblerWindow()
    {
        PlanetFactory f = GameMain.mainPlayer?.factory;
        assemblerWindow.factory = f;
        assemblerWindow.factorySystem = f?.factorySystem;
        assemblerWindow._Open();
    }

    /// <summary>Opens the window of the first component the entity has: storage, assembler, dispenser, miner, station.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnPlayerInspecteeChange(EObjectType objType, int objId)
    {
        ShutAllFunctionWindow();
        PlanetFactory f = GameMain.mainPlayer?.factory;
        if (objType != EObjectType.Entity || f == null || objId <= 0 || objId >= f.entityPool.Length) return;
        EntityData e = f.entityPool[objId];
        if (e.storageId > 0) { storageWindow.storageId = e.storageId; storageWindow._Open(); }
        else if (e.assemblerId > 0) { assemblerWindow.assemblerId = e.assemblerId; OpenAssemblerWindow(); }
        else if (e.dispenserId > 0) dispenserWindow._Open();
        else if (e.minerId > 0) minerWindow._Open();
        else if (e.stationId > 0) stationWindow._Open();
    }
}

public class UIRoot
{
    public static UIRoot instance;
    public UIGame uiGame = new UIGame();
}
