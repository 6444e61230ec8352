/*
 * Runs the in-game handbook panel. It holds the navigation state (view mode, tab, chapter, page,
 * material category and key, research project) and turns it into a page: a HandbookManager draws
 * the content, while this class sets the nameplate, the tab sprites and the back, home, previous
 * and next controls. Clicks arrive by name in ButtonClicked, links through HandleLink, and page
 * keys in Update; each handler changes state fields and then calls UpdateContent, which branches
 * on mMode. Views opened from a list push a BrowseHistory snapshot that the back button pops.
 * Start must run before Show, since it creates the manager and finds every control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Path = System.IO.Path;
using File = System.IO.File;
using Thread = System.Threading.Thread;
using ThreadStart = System.Threading.ThreadStart;
using UnityEngine;


public class HandbookPanelScript : MonoBehaviour
{
    /// <summary>
    /// Set in Awake so other scripts can reach the panel; a later instance replaces an earlier one.
    /// </summary>
    public static HandbookPanelScript instance;

    /// <summary>
    /// Selects which branch of UpdateContent and NextPage runs, and how the Home button and clicked
    /// rows are interpreted.
    /// </summary>
    private HandbookPanelScript.ViewMode mMode;

    /// <summary>
    /// Chapters offered by the guide; rebuilt by Show and ShowMaterial, filtered by research in
    /// survival and the full creative list otherwise. mCurrentChapter and link chapter indexes
    /// refer to positions in this list.
    /// </summary>
    public List<Handbook.Chapter> mChapterList;

    public List<Handbook.Chapter> mApplicableChapterList;

    /// <summary>
    /// Which tab is active; UpdateContent uses it to toggle the tab sprites, and StoreHistoryPage
    /// saves it alongside the mode.
    /// </summary>
    public HandbookPanelScript.Tab mCurrentTab;

    /// <summary>
    /// Zero-based page within the current view, used both as a list page (ten rows each) and as an
    /// index into chapter or entry pages.
    /// </summary>
    public int mCurrentPage;

    /// <summary>
    /// Index into mChapterList used while mMode is Chapter.
    /// </summary>
    public int mCurrentChapter;

    /// <summary>
    /// Category listed in ReferenceCategoryTOC; UpdateCategories fills mCategoryCubes and
    /// mCategoryItems from it, and the reference entry shows it as the nameplate.
    /// </summary>
    public MaterialCategories mCurrentCategory;

    public string mCurrentMaterialKey; // a cube key or an item key

    /// <summary>
    /// Index of the research project shown in ResearchEntry, into the eligible list or the known
    /// list depending on mCurrentResearchType.
    /// </summary>
    public int mCurrentResearchProject;

    /// <summary>
    /// Taken from the clicked row name; the value "EligibleProject" selects the eligible list in
    /// UpdateResearchEntry, and any other value, null included, selects the known projects.
    /// </summary>
    public string mCurrentResearchType;

    /// <summary>
    /// Page count computed by the last UpdateMaterialEntry or UpdateResearchEntry call; NextPage
    /// reads it for those two modes instead of recomputing it, so the entry must have been drawn
    /// before paging forward.
    /// </summary>
    public int mCachedPageTotal;

    /// <summary>
    /// Known cubes in mCurrentCategory; on the category page they come first, and the row index
    /// counts them before mCategoryItems.
    /// </summary>
    public List<CubeType> mCategoryCubes;

    /// <summary>
    /// Item IDs of known items in mCurrentCategory, listed after mCategoryCubes on the category
    /// page.
    /// </summary>
    public List<int> mCategoryItems;

    /// <summary>
    /// Recipes that row clicks in ResearchEntry mode index into; the clicked recipe's crafted key
    /// opens as a reference entry.
    /// </summary>
    public List<CraftData> mSelectedRecipes;

    /// <summary>
    /// Lets other code ask for a redraw: Update calls UpdateContent once on the next frame and then
    /// clears the flag.
    /// </summary>
    public bool mbDirty;

    /// <summary>
    /// Created in Start; draws page content and owns the context entries and the category list this
    /// class pages through.
    /// </summary>
    private HandbookManager mManager;

    //UI Elements
    private UISprite Help_Background;

    private UISprite Help_Overlay1;

    private UISprite Help_Overlay2;

    private UISprite Help_Back_Button;

    private UISprite Help_Home_Button;

    private UISprite Help_Previous_Button;

    private UISprite Help_Next_Button;

    private UILabel Help_Back_Label;

    private UILabel Help_Home_Label;

    private UILabel Help_Nameplate_Label;

    private UILabel Help_Next_Label;

    private UILabel Help_Page_Label;

    private UILabel Help_Previous_Label;

    private UISprite Help_Tab_Context_On;

    private UISprite Help_Tab_Guide_On;

    private UISprite Help_Tab_Reference_On;

    private UISprite Help_Tab_Research_On;

    private UnityEngine.GameObject Source_Holder;

    private UnityEngine.GameObject Content_Holder;

    private UnityEngine.GameObject Help_Label_Panel;

    /// <summary>
    /// Stack of earlier views; StoreHistoryPage pushes, JumpToHistory pops the newest, and tab
    /// changes, Home and Show clear it.
    /// </summary>
    private List<HandbookPanelScript.BrowseHistory> mHistory;

    public HandbookPanelScript()
    {
        return;
    }

    /// <summary>
    /// Assigning the singleton in Awake makes it available before any Start method runs.
    /// </summary>
    private void Awake()
    {
        instance = this;
        return;
    }

    /// <summary>
    /// Creates the manager first, because FetchSourceObjects below needs it. Only the three holder
    /// objects are checked and raise AssertException when absent; the other controls call
    /// GetComponent directly on the lookup result. All optional controls start hidden and Hide
    /// deactivates the panel, so it stays closed until Show or ShowMaterial opens it.
    /// </summary>
    private void Start()
    {
        mManager = new HandbookManager(this);
        Help_Overlay1 = FindChildren.FindChild(base.gameObject, "Help_Overlay#1").GetComponent<UISprite>();
        Help_Overlay2 = FindChildren.FindChild(base.gameObject, "Help_Overlay#2").GetComponent<UISprite>();
        Source_Holder = FindChildren.FindChild(base.gameObject, "Source_Holder");
        Content_Holder = FindChildren.FindChild(base.gameObject, "Content_Holder");
        Help_Label_Panel = FindChildren.FindChild(base.gameObject, "Help_Label_Panel");
        if (Source_Holder == null)
        {
            throw new AssertException("Source_Holder object could not be found");
        }
        if (Content_Holder == null)
        {
            throw new AssertException("Content_Holder object could not be found");
        }
        if (Help_Label_Panel == null)
        {
            throw new AssertException("Help_Label_Panel object could not be found");
        }
        Help_Back_Button = FindChildren.FindChild(base.gameObject, "Help_Back_Button").GetComponent<UISprite>();
        Help_Home_Button = FindChildren.FindChild(base.gameObject, "Help_Home_Button").GetComponent<UISprite>();
        Help_Previous_Button = FindChildren.FindChild(base.gameObject, "Help_Previous_Button").GetComponent<UISprite>();
        Help_Next_Button = FindChildren.FindChild(base.gameObject, "Help_Next_Button").GetComponent<UISprite>();
        Help_Back_Label = FindChildren.FindChild(base.gameObject, "Help_Back_Label").GetComponent<UILabel>();
        Help_Home_Label = FindChildren.FindChild(base.gameObject, "Help_Home_Label").GetComponent<UILabel>();
        Help_Nameplate_Label = FindChildren.FindChild(base.gameObject, "Help_Nameplate_Label").GetComponent<UILabel>();
        Help_Next_Label = FindChildren.FindChild(base.gameObject, "Help_Next_Label").GetComponent<UILabel>();
        Help_Page_Label = FindChildren.FindChild(base.gameObject, "Help_Page_Label").GetComponent<UILabel>();
        Help_Previous_Label = FindChildren.FindChild(base.gameObject, "Help_Previous_Label").GetComponent<UILabel>();
        Help_Tab_Context_On = FindChildren.FindChild(base.gameObject, "Help_Tab_Context_On").GetComponent<UISprite>();
        Help_Tab_Guide_On = FindChildren.FindChild(base.gameObject, "Help_Tab_Guide_On").GetComponent<UISprite>();
        Help_Tab_Reference_On = FindChildren.FindChild(base.gameObject, "Help_Tab_Reference_On").GetComponent<UISprite>();
        Help_Tab_Research_On = FindChildren.FindChild(base.gameObject, "Help_Tab_Research_On").GetComponent<UISprite>();
        // Hands the template holders and label panel to the manager, which builds page content
        // from them.
        mManager.FetchSourceObjects(Source_Holder, Content_Holder, Help_Label_Panel);
        Help_Overlay1.gameObject.SetActive(false);
        Help_Overlay2.gameObject.SetActive(false);
        Help_Back_Button.gameObject.SetActive(false);
        Help_Home_Button.gameObject.SetActive(false);
        Help_Previous_Button.gameObject.SetActive(false);
        Help_Next_Button.gameObject.SetActive(false);
        Help_Back_Label.gameObject.SetActive(false);
        Help_Home_Label.gameObject.SetActive(false);
        Help_Next_Label.gameObject.SetActive(false);
        Help_Page_Label.gameObject.SetActive(false);
        Help_Previous_Label.gameObject.SetActive(false);
        Hide();
        mHistory = new List<HandbookPanelScript.BrowseHistory>();
        // The initial capacity of 100 only reserves room; UpdateCategories clears and refills
        // these lists each time a category opens.
        mCategoryCubes = new List<CubeType>(100);
        mCategoryItems = new List<int>(100);
        mCurrentPage = 0;
        mCurrentChapter = 0;
        mMode = HandbookPanelScript.ViewMode.Context;
        mCurrentTab = HandbookPanelScript.Tab.Context;
        return;
    }

    /// <summary>
    /// Checks mbDirty before the key handling, so a pending redraw runs even on a frame where a
    /// page key is also pressed.
    /// </summary>
    private void Update()
    {
        if (mbDirty)
        {
            UpdateContent();
            mbDirty = false;
        }
        // PageUp does the same as the Previous button, going back one page until page 0; PageDown
        // goes through NextPage, which checks the page count for the current mode.
        if (UnityEngine.Input.GetKeyDown(KeyCode.PageUp))
        {
            if (mCurrentPage > 0)
            {
                mCurrentPage--;
                UpdateContent();
            }
        }
        else if (UnityEngine.Input.GetKeyDown(KeyCode.PageDown))
        {
            NextPage();
        }

        return;
    }

    /// <summary>
    /// Redraws the whole panel from the state fields. It clears the previous page, sets the tab
    /// sprites and the back button, then takes one branch per view mode, which sets the nameplate
    /// and browse buttons and asks the manager to draw. List views show ten rows per page, rounded
    /// up: 23 chapters give 23 / 10 = 2 plus 1 for the remainder, so 3 pages.
    /// </summary>
    private void UpdateContent()
    {
        mManager.ClearCurrentPage();
        // Tab sprites are shown only in survival mode. Each "_On" sprite is active for every tab
        // except mCurrentTab, so the current tab's sprite is the one hidden.
        if (WorldScript.meGameMode == eGameMode.eSurvival)
        {
            Help_Tab_Context_On.gameObject.SetActive(mCurrentTab != HandbookPanelScript.Tab.Context);
            Help_Tab_Guide_On.gameObject.SetActive(mCurrentTab != HandbookPanelScript.Tab.Guide);
            Help_Tab_Reference_On.gameObject.SetActive(mCurrentTab != HandbookPanelScript.Tab.Reference);
            Help_Tab_Research_On.gameObject.SetActive(mCurrentTab != HandbookPanelScript.Tab.Research);
        }
        else
        {
            Help_Tab_Context_On.gameObject.SetActive(false);
            Help_Tab_Guide_On.gameObject.SetActive(false);
            Help_Tab_Reference_On.gameObject.SetActive(false);
            Help_Tab_Research_On.gameObject.SetActive(false);
        }

        // The back control is visible only while history holds a snapshot, which keeps
        // JumpToHistory from being reached with an empty list.
        if (mHistory.Count > 0)
        {
            Help_Back_Button.gameObject.SetActive(true);
            Help_Back_Label.gameObject.SetActive(true);
        }
        else
        {
            Help_Back_Button.gameObject.SetActive(false);
            Help_Back_Label.gameObject.SetActive(false);
        }

        if (mMode == HandbookPanelScript.ViewMode.TableOfContents)
        {
            if (WorldScript.meGameMode == eGameMode.eSurvival)
            {
                SetNameplate("Survival Handbook");
            }
            else
            {
                SetNameplate("Creative Handbook");
            }
            // These branches hide the page label and Home first, but UpdatePageBrowseButtons then
            // shows the page label again; only Home stays hidden on top-level lists.
            Help_Page_Label.gameObject.SetActive(false);
            Help_Home_Button.gameObject.SetActive(false);
            Help_Home_Label.gameObject.SetActive(false);
            int totalPages = mChapterList.Count / 10;
            if (mChapterList.Count % 10 > 0)
            {
                totalPages++;
            }
            UpdatePageBrowseButtons(totalPages);
            mManager.DisplayGuides(mCurrentPage);
        }
        else if (mMode == HandbookPanelScript.ViewMode.Context)
        {
            SetNameplate("Contextual Help");
            Help_Page_Label.gameObject.SetActive(false);
            Help_Home_Button.gameObject.SetActive(false);
            Help_Home_Label.gameObject.SetActive(false);
            int totalPages = mManager.mHandbookContextEntries.Count / 10;
            if (mManager.mHandbookContextEntries.Count % 10 > 0)
            {
                totalPages++;
            }
            UpdatePageBrowseButtons(totalPages);
            mManager.DisplayContext(mCurrentPage);
        }
        else if (mMode == HandbookPanelScript.ViewMode.Chapter)
        {
            UpdatePage();
        }
        else if (mMode == HandbookPanelScript.ViewMode.ReferenceTOC)
        {
            SetNameplate("Reference");
            Help_Page_Label.gameObject.SetActive(false);
            Help_Home_Button.gameObject.SetActive(false);
            Help_Home_Label.gameObject.SetActive(false);
            int totalPages = mManager.mCategoriesWithMaterials.Count / 10;
            if (mManager.mCategoriesWithMaterials.Count % 10 > 0)
            {
                totalPages++;
            }
            UpdatePageBrowseButtons(totalPages);
            mManager.DisplayMaterials(mCurrentPage);
        }
        else if (mMode == HandbookPanelScript.ViewMode.ReferenceCategoryTOC)
        {
            UpdateMaterialCategoryTOC();
        }
        else if (mMode == HandbookPanelScript.ViewMode.ReferenceEntry)
        {
            UpdateMaterialEntry();
        }
        else if (mMode == HandbookPanelScript.ViewMode.ResearchTOC)
        {
            SetNameplate("Research");
            Help_Page_Label.gameObject.SetActive(false);
            Help_Home_Button.gameObject.SetActive(false);
            Help_Home_Label.gameObject.SetActive(false);
            // The research list's page count comes from the manager rather than a ten-per-page
            // count here; NextPage computes its own count for this mode.
            int totalPages = mManager.GetTotalResearchPages();
            UpdatePageBrowseButtons(totalPages);
            mManager.DisplayResearchProjects(mCurrentPage);
        }
        else if (mMode == HandbookPanelScript.ViewMode.ResearchEntry)
        {
            UpdateResearchEntry();
        }
        return;
    }

    /// <summary>
    /// mCurrentPage indexes the chapter's Pages array directly, so callers must keep it below
    /// Pages.Length; JumpToChapter passes link page numbers straight through.
    /// </summary>
    private void UpdatePage()
    {
        Handbook.Chapter chapter = mChapterList[mCurrentChapter];
        SetNameplate(chapter.Title);
        UpdatePageBrowseButtons(chapter.Pages.Length);
        Help_Home_Button.gameObject.SetActive(true);
        Help_Home_Label.gameObject.SetActive(true);
        mManager.DisplayPage(chapter.Pages[mCurrentPage]);
        return;
    }

    /// <summary>
    /// Cubes and items share one list for paging: 7 cubes and 15 items make 22 rows, which gives 3
    /// pages.
    /// </summary>
    private void UpdateMaterialCategoryTOC()
    {
        int totalItems = mCategoryCubes.Count + mCategoryItems.Count;
        int totalPages = totalItems / 10;
        if (totalItems % 10 > 0)
        {
            totalPages++;
        }
        Help_Home_Button.gameObject.SetActive(true);
        Help_Home_Label.gameObject.SetActive(true);
        SetNameplate("Materials Reference");
        UpdatePageBrowseButtons(totalPages);
        mManager.DisplayMaterialCategory(mCurrentCategory, mCurrentPage, mCategoryCubes, mCategoryItems);
    }

    /// <summary>
    /// The entry's pages run in a fixed order: handbook pages first, then one page per recipe.
    /// Recipes that produce the material come first, then recipes that use it, then machine
    /// recipes. With a handbook entry of 2 pages and 3 recipes the total is 5, and page 3 shows
    /// recipeList[3 - 2] = recipeList[1]. Without a handbook entry, page 0 shows generated details
    /// and page n shows recipeList[n - 1].
    /// </summary>
    private void UpdateMaterialEntry()
    {
        Handbook.MaterialEntry handbookEntry = HandbookXML.GetMaterialEntry(mCurrentMaterialKey);
        List<CraftData> recipeList = CraftingManager.GetMatchingResultRecipes(WorldScript.mLocalPlayer, mCurrentMaterialKey);
        List<CraftData> ingredientRecipeList = CraftingManager.GetMatchingIngredientRecipes(WorldScript.mLocalPlayer, mCurrentMaterialKey);
        recipeList.AddRange(ingredientRecipeList);
        // Machine recipes are added for every material except the key "ManufacturingPlant",
        // compared without regard to case.
        if (!string.Equals(mCurrentMaterialKey, "ManufacturingPlant", StringComparison.OrdinalIgnoreCase))
        {
            List<CraftData> machineRecipeList = CraftingManager.GetMatchingMachineRecipes(WorldScript.mLocalPlayer, mCurrentMaterialKey);
            recipeList.AddRange(machineRecipeList);
        }
        int totalItems = recipeList.Count;
        if (handbookEntry != null)
        {
            totalItems += handbookEntry.Pages.Length;
        }
        else
        {
            totalItems++;
        }
        SetNameplate(mCurrentCategory.ToString());
        UpdatePageBrowseButtons(totalItems);
        // Cached for NextPage, which has no other way to count this entry's pages.
        mCachedPageTotal = totalItems;
        if (handbookEntry != null)
        {
            if (mCurrentPage < handbookEntry.Pages.Length)
            {
                mManager.DisplayPage(handbookEntry.Pages[mCurrentPage]);
            }
            else
            {
                mManager.DisplayRecipe(recipeList[mCurrentPage - handbookEntry.Pages.Length]);
            }
        }
        else if (mCurrentPage == 0)
        {
            mManager.DisplayMaterialEntryDetails(mCurrentMaterialKey);
        }
        else
        {
            mManager.DisplayRecipe(recipeList[mCurrentPage - 1]);
        }
        return;
    }

    /// <summary>
    /// Builds a research entry's page count as one base page, plus each chapter page after the
    /// first, plus one for item requirements. Known projects also get their unlocked recipes at ten
    /// per page. A known project with a 3-page chapter, requirements and 25 recipes gives 1 + 2 + 1
    /// + 3 = 7. An index outside the chosen list returns before anything is drawn, leaving the page
    /// cleared.
    /// </summary>
    private void UpdateResearchEntry()
    {
        if (mCurrentResearchType == "EligibleProject")
        {
            List<ResearchDataEntry> eligibleProjectList = WorldScript.mLocalPlayer.mResearch.GetEligibleProjects();
            if (mCurrentResearchProject < 0 || mCurrentResearchProject >= eligibleProjectList.Count)
            {
                return;
            }
            ResearchDataEntry researchEntry = eligibleProjectList[mCurrentResearchProject];
            Handbook.Chapter chapter = null;
            // TryGetValue leaves chapter null when the project has no eligible-research chapter,
            // and the manager then gets null.
            HandbookXML.mAvailableResearchByKey.TryGetValue(researchEntry.Key, out chapter);
            bool hasItemRequirements = researchEntry.ProjectItemRequirements != null && researchEntry.ProjectItemRequirements.Count > 0;
            int totalPages = 1;
            if (chapter != null)
            {
                totalPages += chapter.Pages.Length - 1;
            }
            if (hasItemRequirements)
            {
                totalPages++;
            }
            SetNameplate("Research");
            UpdatePageBrowseButtons(totalPages);
            mCachedPageTotal = totalPages;
            mManager.DisplayResearchEntryDetails(researchEntry, false, chapter, hasItemRequirements, null, mCurrentPage);
        }
        else
        {
            if (mCurrentResearchProject < 0 || mCurrentResearchProject >= WorldScript.mLocalPlayer.mResearch.mKnownProjects.Count)
            {
                return;
            }
            ResearchDataEntry researchEntry = WorldScript.mLocalPlayer.mResearch.mKnownProjects[mCurrentResearchProject];
            Handbook.Chapter chapter = null;
            HandbookXML.mCompletedResearchByKey.TryGetValue(researchEntry.Key, out chapter);
            bool hasItemRequirements = researchEntry.ProjectItemRequirements != null && researchEntry.ProjectItemRequirements.Count > 0;
            List<CraftData> unlockedRecipeList = CraftingManager.GetUnlockedResultRecipes(WorldScript.mLocalPlayer, researchEntry.Key);
            int totalPages = 1;
            if (chapter != null)
            {
                totalPages += chapter.Pages.Length - 1;
            }
            if (hasItemRequirements)
            {
                totalPages++;
            }
            int totalRecipePages = unlockedRecipeList.Count / 10;
            if (unlockedRecipeList.Count % 10 > 0)
            {
                totalRecipePages++;
            }
            totalPages += totalRecipePages;
            SetNameplate("Research");
            UpdatePageBrowseButtons(totalPages);
            mCachedPageTotal = totalPages;
            mManager.DisplayResearchEntryDetails(researchEntry, true, chapter, hasItemRequirements, unlockedRecipeList, mCurrentPage);
        }
        return;
    }

    /// <summary>
    /// Next shows while another page follows and Previous shows after the first page. The label is
    /// one-based: on page 0 of 3 it reads "1 / 3", with Next shown and Previous hidden.
    /// </summary>
    private void UpdatePageBrowseButtons(int totalPages)
    {
        if (mCurrentPage + 1 < totalPages)
        {
            Help_Next_Button.gameObject.SetActive(true);
            Help_Next_Label.gameObject.SetActive(true);
        }
        else
        {
            Help_Next_Button.gameObject.SetActive(false);
            Help_Next_Label.gameObject.SetActive(false);
        }
        if (mCurrentPage > 0)
        {
            Help_Previous_Button.gameObject.SetActive(true);
            Help_Previous_Label.gameObject.SetActive(true);
        }
        else
        {
            Help_Previous_Button.gameObject.SetActive(false);
            Help_Previous_Label.gameObject.SetActive(false);
        }
        Help_Page_Label.gameObject.SetActive(true);
        Help_Page_Label.text = string.Format("{0} / {1}", mCurrentPage + 1, totalPages);
        return;
    }

    private void SetNameplate(string name)
    {
        Help_Nameplate_Label.text = name;
        return;
    }

    /// <summary>
    /// Handles clicks by object name. Navigation controls and tabs reset or step the page; tabs and
    /// Home also clear history. Rows named "TOCBackground" open an item from the current list, and
    /// names starting with "Link" go to HandleLink.
    /// </summary>
    private void ButtonClicked(string name)
    {
        UnityEngine.Debug.Log("Handbook Panel clicked: " + name);
        if (name.Equals("Help_Back_Button"))
        {
            JumpToHistory();
        }
        else if (name.Equals("Help_Home_Button"))
        {
            // Home goes up one level: chapter to the guide contents, category list or entry to the
            // reference contents, research entry to the research contents. Other modes keep their
            // mode and only return to page 0.
            if (mMode == HandbookPanelScript.ViewMode.Chapter)
            {
                mMode = HandbookPanelScript.ViewMode.TableOfContents;
            }

            if (mMode == HandbookPanelScript.ViewMode.ReferenceCategoryTOC ||
                mMode == HandbookPanelScript.ViewMode.ReferenceEntry)
            {
                mMode = HandbookPanelScript.ViewMode.ReferenceTOC;
            }

            if (mMode == HandbookPanelScript.ViewMode.ResearchEntry)
            {
                mMode = HandbookPanelScript.ViewMode.ResearchTOC;
            }
            mCurrentPage = 0;
            mHistory.Clear();
            UpdateContent();
        }
        else if (name.Equals("Help_Previous_Button"))
        {
            if (mCurrentPage > 0)
            {
                mCurrentPage--;
                UpdateContent();
            }
        }
        else if (name.Equals("Help_Next_Button"))
        {
            NextPage();
        }
        else if (name.Equals("Help_Tab_Context_On"))
        {
            mCurrentTab = HandbookPanelScript.Tab.Context;
            mMode = HandbookPanelScript.ViewMode.Context;
            mCurrentPage = 0;
            mHistory.Clear();
            UpdateContent();
        }
        else if (name.Equals("Help_Tab_Guide_On"))
        {
            mCurrentTab = HandbookPanelScript.Tab.Guide;
            mMode = HandbookPanelScript.ViewMode.TableOfContents;
            mCurrentPage = 0;
            mHistory.Clear();
            UpdateContent();
        }
        else if (name.Equals("Help_Tab_Reference_On"))
        {
            mCurrentTab = HandbookPanelScript.Tab.Reference;
            mMode = HandbookPanelScript.ViewMode.ReferenceTOC;
            mCurrentPage = 0;
            mHistory.Clear();
            UpdateContent();
        }
        else if (name.Equals("Help_Tab_Research_On"))
        {
            mCurrentTab = HandbookPanelScript.Tab.Research;
            mMode = HandbookPanelScript.ViewMode.ResearchTOC;
            mCurrentPage = 0;
            mHistory.Clear();
            UpdateContent();
        }
        else if (name.StartsWith("TOCBackground"))
        {
            // Row names are "TOCBackground<n>" or "TOCBackground_<type>_<n>", with n one-based;
            // the second form also gives the research type. "TOCBackground3" gives index 2. The
            // index is used directly on the full lists, not offset by mCurrentPage.
            int saveIndex = 0;
            string saveResearchType = null;
            if (name.Contains("_"))
            {
                string[] nameSplit = name.Split('_');
                saveResearchType = nameSplit[1];
                saveIndex = int.Parse(nameSplit[2]) - 1;
            }
            else
            {
                saveIndex = int.Parse(name.Substring("TOCBackground".Length)) - 1;
            }
            if (mMode == HandbookPanelScript.ViewMode.Context)
            {
                // A context entry can open a chapter, a material or a research project. Types
                // other than these three do nothing, and then no history is stored.
                HandbookContextEntry contextEntry = mManager.mHandbookContextEntries[saveIndex];
                if (contextEntry.Type == eHandbookContextType.Chapter)
                {
                    StoreHistoryPage();
                    mMode = HandbookPanelScript.ViewMode.Chapter;
                    mCurrentChapter = contextEntry.Index;
                    mCurrentPage = 0;
                    UpdateContent();
                }
                else if (contextEntry.Type == eHandbookContextType.Material)
                {
                    StoreHistoryPage();
                    mCurrentMaterialKey = null;
                    // A negative ItemId marks a cube entry, whose key comes from its type and
                    // value. Otherwise the key comes from the item table, and it stays null if the
                    // ID is not found there.
                    if (contextEntry.ItemId < 0)
                    {
                        mCurrentMaterialKey = TerrainData.GetCubeKey(contextEntry.CubeType, contextEntry.CubeValue);
                    }
                    else
                    {
                        ItemEntry itemEntry = null;
                        if (ItemEntry.mEntriesById.TryGetValue(contextEntry.ItemId, out itemEntry))
                        {
                            mCurrentMaterialKey = itemEntry.Key;
                        }
                    }
                    mMode = HandbookPanelScript.ViewMode.ReferenceEntry;
                    mCurrentPage = 0;
                    UpdateContent();
                }
                else if (contextEntry.Type == eHandbookContextType.EligibleProject ||
                         contextEntry.Type == eHandbookContextType.CompletedProject)
                {
                    StoreHistoryPage();
                    mMode = HandbookPanelScript.ViewMode.ResearchEntry;
                    mCurrentResearchProject = contextEntry.Index;
                    mCurrentResearchType = saveResearchType;
                    mCurrentPage = 0;
                    UpdateContent();
                }
            }
            else if (mMode == HandbookPanelScript.ViewMode.TableOfContents)
            {
                StoreHistoryPage();
                mMode = HandbookPanelScript.ViewMode.Chapter;
                mCurrentChapter = saveIndex;
                mCurrentPage = 0;
                UpdateContent();
            }
            else if (mMode == HandbookPanelScript.ViewMode.ReferenceTOC)
            {
                StoreHistoryPage();
                MaterialCategories category = mManager.mCategoriesWithMaterials[saveIndex];
                mMode = HandbookPanelScript.ViewMode.ReferenceCategoryTOC;
                mCurrentCategory = category;
                mCurrentPage = 0;
                // The category lists must be filled before UpdateContent, because the category
                // page reads them to count and draw rows.
                UpdateCategories();
                UpdateContent();
            }
            else if (mMode == HandbookPanelScript.ViewMode.ReferenceCategoryTOC)
            {
                StoreHistoryPage();
                // Rows index cubes first and then items: with 4 cubes, index 6 becomes item index
                // 2.
                if (saveIndex < mCategoryCubes.Count)
                {
                    CubeType cube = mCategoryCubes[saveIndex];
                    mCurrentMaterialKey = TerrainData.GetCubeKey(cube.type, (ushort)cube.value);
                }
                else
                {
                    saveIndex -= mCategoryCubes.Count;
                    int itemId = mCategoryItems[saveIndex];
                    ItemEntry itemEntry = null;
                    if (ItemEntry.mEntriesById.TryGetValue(itemId, out itemEntry))
                    {
                        mCurrentMaterialKey = itemEntry.Key;
                    }
                }
                mMode = HandbookPanelScript.ViewMode.ReferenceEntry;
                mCurrentPage = 0;
                UpdateContent();
            }
            else if (mMode == HandbookPanelScript.ViewMode.ResearchTOC)
            {
                StoreHistoryPage();
                mMode = HandbookPanelScript.ViewMode.ResearchEntry;
                mCurrentResearchProject = saveIndex;
                mCurrentResearchType = saveResearchType;
                mCurrentPage = 0;
                UpdateContent();
            }
            else if (mMode == HandbookPanelScript.ViewMode.ResearchEntry)
            {
                StoreHistoryPage();
                // An index past the recipe list still switches to the reference entry, keeping
                // whatever mCurrentMaterialKey held.
                if (saveIndex < mSelectedRecipes.Count)
                {
                    CraftData recipe = mSelectedRecipes[saveIndex];
                    mCurrentMaterialKey = recipe.CraftedKey;
                }
                mMode = HandbookPanelScript.ViewMode.ReferenceEntry;
                mCurrentPage = 0;
                UpdateContent();
            }
        }
        else if (name.StartsWith("Link"))
        {
            string target = name.Substring("Link".Length);
            HandleLink(target);
        }
        return;
    }

    /// <summary>
    /// Highlights hovered link labels in yellow; ButtonLeave restores the manager's link color.
    /// Objects without a UILabel, or whose name does not start with "Link", are ignored.
    /// </summary>
    private void ButtonEnter(UnityEngine.GameObject button)
    {
        UILabel label = button.GetComponent<UILabel>();
        if (label != null && label.name.StartsWith("Link"))
        {
            label.color = Color.yellow;
        }
        return;
    }

    private void ButtonLeave(UnityEngine.GameObject button)
    {
        UILabel label = button.GetComponent<UILabel>();
        if (label != null && label.name.StartsWith("Link"))
        {
            label.color = HandbookManager.LinkTextColor;
        }
        return;
    }

    /// <summary>
    /// Recomputes the page count for the current mode and advances only when another page follows.
    /// Modes not handled here keep a total of 0, so they never advance.
    /// </summary>
    private void NextPage()
    {
        int totalPagesForPage = 0;

        if (mMode == HandbookPanelScript.ViewMode.TableOfContents)
        {
            totalPagesForPage = mChapterList.Count / 10;
            if (mChapterList.Count % 10 > 0)
            {
                totalPagesForPage++;
            }
        }
        else if (mMode == HandbookPanelScript.ViewMode.Context)
        {
            totalPagesForPage = mManager.mHandbookContextEntries.Count / 10;
            if (mManager.mHandbookContextEntries.Count % 10 > 0)
            {
                totalPagesForPage++;
            }
        }
        else if (mMode == HandbookPanelScript.ViewMode.Chapter)
        {
            totalPagesForPage = mChapterList[mCurrentChapter].Pages.Length;
        }
        else if (mMode == HandbookPanelScript.ViewMode.ReferenceCategoryTOC)
        {
            int totalMaterials = mCategoryCubes.Count + mCategoryItems.Count;
            totalPagesForPage = totalMaterials / 10;
            if ((totalMaterials % 10) > 0)
            {
                totalPagesForPage++;
            }
        }
        else if (mMode == HandbookPanelScript.ViewMode.ReferenceTOC)
        {
            int totalMaterials = mManager.mCategoriesWithMaterials.Count;
            totalPagesForPage = totalMaterials / 10;
            if ((totalMaterials % 10) > 0)
            {
                totalPagesForPage++;
            }
        }
        else if (mMode == HandbookPanelScript.ViewMode.ResearchTOC)
        {
            // Research contents count eligible pages and completed pages separately. A player with
            // no completed projects still gets one completed page: 12 eligible and 0 completed
            // give 2 + 1 = 3 pages.
            List<ResearchDataEntry> eligibleProjectList = WorldScript.mLocalPlayer.mResearch.GetEligibleProjects();
            if (eligibleProjectList.Count > 0)
            {
                totalPagesForPage = eligibleProjectList.Count / 10;
                if (eligibleProjectList.Count % 10 > 0)
                {
                    totalPagesForPage++;
                }
            }
            int totalCompleted = WorldScript.mLocalPlayer.mResearch.mKnownProjects.Count;
            if (totalCompleted == 0)
            {
                totalPagesForPage++;
            }
            else
            {
                totalPagesForPage += totalCompleted / 10;
                if (totalCompleted % 10 > 0)
                {
                    totalPagesForPage++;
                }
            }
        }
        else if (mMode == HandbookPanelScript.ViewMode.ReferenceEntry)
        {
            totalPagesForPage = mCachedPageTotal;
        }
        else if (mMode == HandbookPanelScript.ViewMode.ResearchEntry)
        {
            totalPagesForPage = mCachedPageTotal;
        }
        if (mCurrentPage < totalPagesForPage - 1)
        {
            mCurrentPage++;
            UpdateContent();
        }
        return;
    }

    /// <summary>
    /// Rebuilds both lists for mCurrentCategory, skipping null and hidden entries. Entries are
    /// added only when mManager.CheckResearch() is true and the player's research knows them. A
    /// cube's default value is checked separately only when it is not among its listed values, so
    /// it is not added twice.
    /// </summary>
    private void UpdateCategories()
    {
        mCategoryCubes.Clear();
        mCategoryItems.Clear();
        foreach (TerrainDataEntry terrainDataEntry in TerrainData.mEntries)
        {
            if (terrainDataEntry == null || terrainDataEntry.Hidden)
            {
                continue;
            }
            if (terrainDataEntry.Category == mCurrentCategory)
            {
                bool foundDefault = false;
                if (terrainDataEntry.Values != null)
                {
                    foreach (TerrainDataValueEntry terrainDataValueEntry in terrainDataEntry.Values)
                    {
                        if (mManager.CheckResearch() && WorldScript.mLocalPlayer.mResearch.IsKnown(terrainDataEntry.CubeType, terrainDataValueEntry.Value))
                        {
                            mCategoryCubes.Add(new CubeType(terrainDataEntry.CubeType, terrainDataValueEntry.Value));
                        }
                        if (terrainDataValueEntry.Value == terrainDataEntry.DefaultValue)
                        {
                            foundDefault = true;
                        }
                    }
                }
                if (!foundDefault && mManager.CheckResearch() && WorldScript.mLocalPlayer.mResearch.IsKnown(terrainDataEntry.CubeType, terrainDataEntry.DefaultValue))
                {
                    mCategoryCubes.Add(new CubeType(terrainDataEntry.CubeType, terrainDataEntry.DefaultValue));
                }
            }
        }
        foreach (ItemEntry itemEntry2 in ItemEntry.mEntries)
        {
            if (itemEntry2 == null || itemEntry2.Hidden)
            {
                continue;
            }
            if (itemEntry2.Category == this.mCurrentCategory)
            {
                if (mManager.CheckResearch() && WorldScript.mLocalPlayer.mResearch.IsKnown(itemEntry2.ItemID))
                {
                    this.mCategoryItems.Add(itemEntry2.ItemID);
                }
            }
        }
        return;
    }

    /// <summary>
    /// Captures the current view so JumpToHistory can restore it; call it before changing any state
    /// field, or the snapshot records the new view instead of the old one.
    /// </summary>
    private void StoreHistoryPage()
    {
        HandbookPanelScript.BrowseHistory browseHistory = new HandbookPanelScript.BrowseHistory();
        browseHistory.mode = mMode;
        browseHistory.tab = mCurrentTab;
        browseHistory.chapter = mCurrentChapter;
        browseHistory.category = mCurrentCategory;
        browseHistory.page = mCurrentPage;
        browseHistory.materialKey = mCurrentMaterialKey;
        browseHistory.researchProject = mCurrentResearchProject;
        mHistory.Add(browseHistory);
    }

    /// <summary>
    /// Pops the newest snapshot and redraws from it; the back control is shown only when the list
    /// is not empty.
    /// </summary>
    private void JumpToHistory()
    {
        HandbookPanelScript.BrowseHistory history = mHistory[mHistory.Count - 1];
        mHistory.RemoveAt(mHistory.Count - 1);
        mMode = history.mode;
        mCurrentTab = history.tab;
        mCurrentPage = history.page;
        mCurrentChapter = history.chapter;
        mCurrentCategory = history.category;
        mCurrentMaterialKey = history.materialKey;
        mCurrentResearchProject = history.researchProject;
        UpdateContent();
    }

    /// <summary>
    /// Link targets come in three forms: "chapter&lt;handle&gt;[{anchor}]&lt;anchor&gt;",
    /// "chapter&lt;handle&gt;page&lt;n&gt;" and "material&lt;key&gt;". A missing chapter or anchor
    /// is logged and navigation stops; other prefixes do nothing.
    /// </summary>
    private void HandleLink(string target)
    {
        if (target.StartsWith("chapter"))
        {
            int anchorIndex = target.IndexOf("[{anchor}]");
            if (anchorIndex >= 0)
            {
                string handle = target.Substring("chapter".Length, anchorIndex - "chapter".Length);
                string anchor = target.Substring(anchorIndex + "[{anchor}]".Length);
                int chapterIndex = HandbookXML.GetChapterIndex(handle, mChapterList);
                if (chapterIndex < 0)
                {
                    UnityEngine.Debug.LogError("Chapter " + handle + " not found");
                    return;
                }
                // The anchor is looked up to a page index inside the chapter; a negative result is
                // treated as not found.
                int pageIndex = HandbookXML.GetPageIndexForAnchor(mChapterList[chapterIndex], anchor);
                if (pageIndex < 0)
                {
                    UnityEngine.Debug.LogError("Anchor handle " + anchor + " not found in chapter " + handle);
                    return;
                }
                JumpToChapter(chapterIndex, pageIndex);
            }
            else
            {
                // Format: chapter<handle>page<page #>
                int index = target.IndexOf("page");
                string handle = target.Substring("chapter".Length, index - "chapter".Length);
                string page = target.Substring(index + "page".Length);
                int chapterIndex = HandbookXML.GetChapterIndex(handle, mChapterList);
                if (chapterIndex < 0)
                {
                    UnityEngine.Debug.LogError("Chapter " + handle + " not found");
                    return;
                }
                else
                {
                    // The page number is used as the zero-based page index, so
                    // "chapterBasicspage2" opens chapter "Basics" at mCurrentPage 2, its third
                    // page. int.Parse throws if the text after "page" is not a number.
                    int pageNum = int.Parse(page);
                    JumpToChapter(chapterIndex, pageNum);
                }
            }
        }
        else if (target.StartsWith("material"))
        {
            string materialKey = target.Substring("material".Length);
            JumpToMaterial(materialKey);
        }
        return;
    }

    /// <summary>
    /// Pushes history and opens the guide tab at the given chapter and page, whichever tab was
    /// active before.
    /// </summary>
    private void JumpToChapter(int chapter, int page)
    {
        StoreHistoryPage();
        mCurrentChapter = chapter;
        mCurrentPage = page;
        mMode = HandbookPanelScript.ViewMode.Chapter;
        mCurrentTab = HandbookPanelScript.Tab.Guide;
        UpdateContent();
    }

    /// <summary>
    /// The category is taken from the item table, or else from the cube lookup. If neither knows
    /// the key, the previous mCurrentCategory stays and becomes the nameplate.
    /// </summary>
    private void JumpToMaterial(string materialKey)
    {
        StoreHistoryPage();
        mCurrentMaterialKey = materialKey;
        ItemEntry itemEntry = null;
        if (ItemEntry.mEntriesByKey.TryGetValue(materialKey, out itemEntry))
        {
            mCurrentCategory = itemEntry.Category;
        }
        else
        {
            TerrainDataEntry cubeEntry;
            TerrainDataValueEntry valueEntry;
            TerrainData.GetCubeByKey(materialKey, out cubeEntry, out valueEntry);
            if (cubeEntry != null)
            {
                mCurrentCategory = cubeEntry.Category;
            }
        }
        mCurrentTab = HandbookPanelScript.Tab.Reference;
        mMode = HandbookPanelScript.ViewMode.ReferenceEntry;
        mCurrentPage = 0;

        UpdateContent();
        return;
    }

    /// <summary>
    /// Opens the panel fresh in the contextual view. Contextual help is refreshed first because
    /// FilterChapters checks hidden chapters against those context entries. The reference
    /// categories are recomputed and history and category lists are cleared on every open. The
    /// "Help" UI rules added here are removed by Hide.
    /// </summary>
    public void Show()
    {
        mManager.RefreshContextualHelp();
        base.gameObject.SetActive(true);
        UIManager.AddUIRules("Help", UIRules.RestrictMovement | UIRules.RestrictLooking | UIRules.RestrictBuilding | UIRules.RestrictInteracting | UIRules.ShowCursor | UIRules.HideHotBar | UIRules.SetUIUpdateRate);
        Help_Overlay1.gameObject.SetActive(false);
        Help_Overlay2.gameObject.SetActive(false);
        if (WorldScript.meGameMode == eGameMode.eSurvival)
        {
            mChapterList = FilterChapters(HandbookXML.mSurvivalChapters);
        }
        else
        {
            mChapterList = HandbookXML.mCreativeChapters;
        }
        mManager.mCategoriesWithMaterials = FilterCategoriesWithEntries();
        mHistory.Clear();
        mCategoryCubes.Clear();
        mCategoryItems.Clear();
        mCurrentPage = 0;
        mCurrentChapter = 0;
        mMode = HandbookPanelScript.ViewMode.Context;
        mCurrentTab = HandbookPanelScript.Tab.Context;
        UpdateContent();

        return;
    }

    /// <summary>
    /// Returns the categories that have at least one known, non-hidden cube or item, in ascending
    /// integer order. Only integer values 0 to 10 are tracked; entries outside that range are
    /// skipped. Once a category is marked, its later entries are skipped without further research
    /// checks.
    /// </summary>
    public List<MaterialCategories> FilterCategoriesWithEntries()
    {
        bool[] categoryUsed = new bool[11];
        foreach (TerrainDataEntry terrainDataEntry in TerrainData.mEntries)
        {
            if (terrainDataEntry == null)
            {
                continue;
            }
            if (terrainDataEntry.Hidden)
            {
                continue;
            }
            if ((int)terrainDataEntry.Category < 0 || (int)terrainDataEntry.Category >= 11)
            {
                continue;
            }
            if (categoryUsed[(int)terrainDataEntry.Category])
            {
                continue;
            }
            bool foundDefault = false;
            if (terrainDataEntry.Values != null)
            {
                foreach (TerrainDataValueEntry value in terrainDataEntry.Values)
                {
                    if (mManager.CheckResearch() && WorldScript.mLocalPlayer.mResearch.IsKnown(terrainDataEntry.CubeType, value.Value))
                    {
                        categoryUsed[(int)terrainDataEntry.Category] = true;
                    }
                    if (value.Value == terrainDataEntry.DefaultValue)
                    {
                        foundDefault = true;
                    }
                }
            }
            if (!foundDefault && mManager.CheckResearch() && WorldScript.mLocalPlayer.mResearch.IsKnown(terrainDataEntry.CubeType, terrainDataEntry.DefaultValue))
            {
                categoryUsed[(int)terrainDataEntry.Category] = true;
            }
        }
        foreach (ItemEntry itemEntry in ItemEntry.mEntries)
        {
            if (itemEntry == null)
            {
                continue;
            }
            if (itemEntry.Hidden)
            {
                continue;
            }
            if ((int)itemEntry.Category < 0 || (int)itemEntry.Category >= 11)
            {
                continue;
            }
            if (categoryUsed[(int)itemEntry.Category])
            {
                continue;
            }
            if (mManager.CheckResearch() && WorldScript.mLocalPlayer.mResearch.IsKnown(itemEntry.ItemID))
            {
                categoryUsed[(int)itemEntry.Category] = true;
            }
        }
        List<MaterialCategories> categoryList = new List<MaterialCategories>();
        for (int i = 0; i < categoryUsed.Length; i++)
        {
            if (categoryUsed[i])
            {
                categoryList.Add((MaterialCategories)i);
            }
        }
        return categoryList;
    }

    /// <summary>
    /// Keeps chapters whose research requirements are all known to the manager. Hidden chapters are
    /// also dropped unless a current context entry of type Chapter names their handle, so the
    /// result depends on the context entries being refreshed first.
    /// </summary>
    public List<Handbook.Chapter> FilterChapters(List<Handbook.Chapter> allChapters)
    {
        List<Handbook.Chapter> filteredChapters = new List<Handbook.Chapter>();
        foreach (Handbook.Chapter chapter in allChapters)
        {

            if (chapter.Hidden)
            {
                bool found = false;
                foreach (HandbookContextEntry contextEntry in mManager.mHandbookContextEntries)
                {
                    if (contextEntry.Type == eHandbookContextType.Chapter && contextEntry.Name == chapter.Handle)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    continue;
                }
            }
            bool shouldShowChapter = mManager.AreResearchRequirementsKnown(chapter.ResearchRequirements);
            if (!shouldShowChapter)
            {
                continue;
            }
            filteredChapters.Add(chapter);
        }
        return filteredChapters;
    }

    /// <summary>
    /// Opens the panel directly on one material's reference entry, rebuilding the chapter list as
    /// Show does. History and the reference category list are left as they were. If the key is
    /// neither an item nor a cube, mCurrentCategory keeps its previous value.
    /// </summary>
    public void ShowMaterial(string materialKey)
    {
        base.gameObject.SetActive(true);
        Help_Overlay1.gameObject.SetActive(false);
        Help_Overlay2.gameObject.SetActive(false);
        if (WorldScript.meGameMode == eGameMode.eSurvival)
        {
            mChapterList = FilterChapters(HandbookXML.mSurvivalChapters);
        }
        else
        {
            mChapterList = HandbookXML.mCreativeChapters;
        }
        mMode = HandbookPanelScript.ViewMode.ReferenceEntry;
        mCurrentTab = HandbookPanelScript.Tab.Reference;
        mCurrentPage = 0;
        mCurrentMaterialKey = materialKey;
        if (ItemEntry.IsItem(mCurrentMaterialKey))
        {
            mCurrentCategory = ItemEntry.GetMaterialCategory(mCurrentMaterialKey);
        }
        else if (TerrainData.IsCubeOrValue(mCurrentMaterialKey))
        {
            mCurrentCategory = TerrainData.GetMaterialCategory(mCurrentMaterialKey);
        }
        UpdateContent();

        return;
    }

    /// <summary>
    /// Points the state at the first page of the first guide chapter but redraws nothing; the
    /// change appears only when UpdateContent next runs.
    /// </summary>
    public void SetWelcome()
    {
        mCurrentChapter = 0;
        mCurrentPage = 0;
        mCurrentTab = HandbookPanelScript.Tab.Guide;
        mMode = HandbookPanelScript.ViewMode.Chapter;
        return;
    }

    /// <summary>
    /// Deactivates the panel and removes the "Help" UI rules that Show added.
    /// </summary>
    public void Hide()
    {
        base.gameObject.SetActive(false);
        UIManager.RemoveUIRules("Help");
        return;
    }

    /// <summary>
    /// View states handled by UpdateContent, NextPage and ButtonClicked; Gamepedia has no branch in
    /// any of them, so a redraw in that mode changes only the shared controls.
    /// </summary>
    public enum ViewMode
    {
        Context,
        TableOfContents,
        Chapter,
        Gamepedia,
        ResearchTOC,
        ResearchEntry,
        ReferenceTOC,
        ReferenceCategoryTOC,
        ReferenceEntry
    }

    public enum Tab
    {
        Context,
        Guide,
        Reference,
        Research
    }

    /// <summary>
    /// Snapshot pushed by StoreHistoryPage and restored field by field in JumpToHistory.
    /// </summary>
    public class BrowseHistory
    {
        public HandbookPanelScript.ViewMode mode;
        public HandbookPanelScript.Tab tab;
        public int chapter;
        public int page;
        public MaterialCategories category;
        public string materialKey;
        public int researchProject;
    }
}
