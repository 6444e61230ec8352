/*
 * Builds the pages of an in-game handbook out of reusable UI objects. FetchSourceObjects finds
 * template objects under a source holder and wraps each in a GameObjectManager; the Display*
 * methods then compose titles, paragraphs, icons, links and numbered table-of-contents rows for
 * guides, materials, research projects, recipes and contextual help. Every Add* helper takes an
 * object from its manager, shifts it down by the running currentYOffset, fills it and records it
 * in mCurrentPageEntries, and most of them then grow the offset. ClearCurrentPage hands each
 * recorded object back to the manager matching its entry type and resets the offset, so it belongs
 * between pages. Clickable elements carry their target in the GameObject name, built by the
 * GetLinkText overloads, while contextual help comes from static handler delegates merged by
 * RefreshContextualHelp.
 */
using UnityEngine;
using System ;
using System.Collections.Generic;

/// <summary>
/// One instance belongs to a HandbookPanelScript, whose chapter list it reads and whose
/// selected-recipe field it writes; the context-handler list, by contrast, is static and shared by
/// every instance.
/// </summary>
public class HandbookManager
{
    public const bool SHOW_ADDITIONAL_INFO_IN_EDITOR = false;

    /// <summary>
    /// Only the page-entry and context-entry lists are created here; the GameObjectManagers stay
    /// null until FetchSourceObjects runs, so no Display* or Add* call works before it.
    /// </summary>
    public HandbookManager(HandbookPanelScript script)
    {
        this.script = script;
        mCurrentPageEntries = new List<GameObject>();
        mHandbookContextEntries = new List<HandbookContextEntry>();
    }

    private HandbookPanelScript script;
    /// <summary>
    /// Vertical gap added after every element that advances the offset, on top of that element's
    /// own height.
    /// </summary>
    public const float PARAGRAPH_SPACING = 5.0f;
    /// <summary>
    /// Height of the empty gap AddSpacer leaves; with PARAGRAPH_SPACING included, a spacer moves
    /// the layout 15 units down.
    /// </summary>
    public const float SPACER_HEIGHT = 10.0f;
    /// <summary>
    /// Rows per page for every paged list, and also the divisor for page counts: 23 entries make 3
    /// pages.
    /// </summary>
    public const int TOC_ENTRIES_PER_PAGE = 10;

    /// <summary>
    /// Prefix of TOC row background names, so a row is named TOCBackground3 or
    /// TOCBackground_KnownProject_3.
    /// </summary>
    public const string TOCBackgroundName = "TOCBackground";
    /// <summary>
    /// Prefix that marks a GameObject name as a link; AddLink, AddIcon and AddRecipeBackground put
    /// it in front of the link text.
    /// </summary>
    public const string Link = "Link";
    /// <summary>
    /// These tags are what GetLinkText writes into link text: material followed by a key, or
    /// chapter followed by a handle and then either page and a number or the anchor tag and an
    /// anchor name.
    /// </summary>
    public const string LinkMaterial = "material";
    public const string LinkChapter = "chapter";
    public const string LinkAnchor = "[{anchor}]";
    public const string LinkPage = "page";
    /// <summary>
    /// Local x positions AddIcon uses for left, center and right alignment; left is also the
    /// fallback for any other alignment value.
    /// </summary>
    public const float IconAlignmentLeft = -217.7508f;
    public const float IconAlignmentCenter = 2.236419f;
    public const float IconAlingmentRight = 219.98721f;

    /// <summary>
    /// Colour of the template link label, captured in FetchSourceObjects; being static, it is set
    /// by whichever instance fetched last.
    /// </summary>
    public static Color LinkTextColor;

    /// <summary>
    /// Template objects found by name under the source holder; each becomes the source of one
    /// GameObjectManager below.
    /// </summary>
    GameObject Help_Title_Label;
    GameObject Help_Header_Label;
    GameObject Help_Paragraph_Label;
    GameObject Help_Icon;
    GameObject Help_Image;
    GameObject Help_2Column_Holder;
    GameObject Help_Quote_Label;
    GameObject Help_Link;

    /// <summary>
    /// Templates for the four parts of a TOC row: background bar, icon, number and title.
    /// </summary>
    GameObject Contents_Background_Bar;
    GameObject Contents_Icon;
    GameObject Contents_Number_Label;
    GameObject Contents_Title_Label;

    /// <summary>
    /// One manager per kind of page element; ClearCurrentPage must return each object to the
    /// manager it came from.
    /// </summary>
    GameObjectManager mTitleManager;
    GameObjectManager mHeaderManager;
    GameObjectManager mParagraphManager;
    GameObjectManager mIconManager;
    GameObjectManager mImageManager;
    GameObjectManager mQuoteManager;
    GameObjectManager mTwoColumnManager;
    GameObjectManager mLinkManager;

    GameObjectManager mTOCBackgroundManager;
    GameObjectManager mTOCIconManager;
    GameObjectManager mTOCNumberManager;
    GameObjectManager mTOCTitleManager;

    /// <summary>
    /// Every object placed on the current page, in placement order, so ClearCurrentPage can hand
    /// them all back.
    /// </summary>
    List<GameObject> mCurrentPageEntries;
    List<GameObject> mTOCEntries;

    /// <summary>
    /// Nothing in this class adds to this list; DisplayMaterials shows one row per entry, in list
    /// order.
    /// </summary>
    public List<MaterialCategories> mCategoriesWithMaterials = new List<MaterialCategories>();

    /// <summary>
    /// Merged and sorted entries produced by RefreshContextualHelp and read by DisplayContext,
    /// whose row numbers are positions in this list plus one.
    /// </summary>
    public List<HandbookContextEntry> mHandbookContextEntries;
    /// <summary>
    /// Shared by all instances and guarded by _contextListLock during register, unregister, clear
    /// and refresh.
    /// </summary>
    private static List<HandbookContextHandler> _contextHandlers = new List<HandbookContextHandler>();
    private static readonly object _contextListLock = new object();

    /// <summary>
    /// Must run once before any page is built. Each template is looked up by its exact child name
    /// under source_Holder. Label templates (title, header, paragraph, quote, two-column, link, TOC
    /// number and title) get label_Holder as the manager's second argument, while icons, images,
    /// and TOC backgrounds and icons get content_Holder.
    /// </summary>
    public void FetchSourceObjects(GameObject source_Holder,
        GameObject content_Holder,
        GameObject label_Holder)
    {
        Help_Title_Label = FindChildren.FindChild(source_Holder, "Help_Title_Label");
        Help_Header_Label = FindChildren.FindChild(source_Holder, "Help_Header_Label");
        Help_Paragraph_Label = FindChildren.FindChild(source_Holder, "Help_Paragraph_Label");
        Help_Icon = FindChildren.FindChild(source_Holder, "Help_Icon");
        Help_Image = FindChildren.FindChild(source_Holder, "Help_Image");
        Help_2Column_Holder = FindChildren.FindChild(source_Holder, "Help_2Column_Holder");
        Help_Quote_Label = FindChildren.FindChild(source_Holder, "Help_Quote_Label");
        Help_Link = FindChildren.FindChild(source_Holder, "Help_Link");

        mTitleManager = new GameObjectManager(Help_Title_Label, label_Holder);
        mHeaderManager = new GameObjectManager(Help_Header_Label, label_Holder);
        mParagraphManager = new GameObjectManager(Help_Paragraph_Label, label_Holder);
        mIconManager = new GameObjectManager(Help_Icon, content_Holder);
        mImageManager = new GameObjectManager(Help_Image, content_Holder);
        mQuoteManager = new GameObjectManager(Help_Quote_Label, label_Holder);
        mTwoColumnManager = new GameObjectManager(Help_2Column_Holder, label_Holder);
        mLinkManager = new GameObjectManager(Help_Link, label_Holder);

        Contents_Background_Bar = FindChildren.FindChild(source_Holder, "Contents_Background_Bar");
        Contents_Icon = FindChildren.FindChild(source_Holder, "Contents_Icon");
        Contents_Number_Label = FindChildren.FindChild(source_Holder, "Contents_Number_Label");
        Contents_Title_Label = FindChildren.FindChild(source_Holder, "Contents_Title_Label");

        mTOCBackgroundManager = new GameObjectManager(Contents_Background_Bar, content_Holder);
        mTOCIconManager = new GameObjectManager(Contents_Icon, content_Holder);
        mTOCNumberManager = new GameObjectManager(Contents_Number_Label, label_Holder);
        mTOCTitleManager = new GameObjectManager(Contents_Title_Label, label_Holder);

        // Reads the colour off the link template's label, so that template must carry a
        // HandbookLinkScript.
        LinkTextColor = Help_Link.GetComponent<HandbookLinkScript>().Link.color;

        // Hides the holder of templates so only objects placed through the managers show.
        source_Holder.gameObject.SetActive(false);
    }

    /// <summary>
    /// Adds without a duplicate check, so registering the same delegate twice makes
    /// RefreshContextualHelp call it twice.
    /// </summary>
    public static void RegisterContextHandler(HandbookContextHandler handler)
    {
        lock (_contextListLock)
        {
            _contextHandlers.Add(handler);
        }
    }

    /// <summary>
    /// Removes one matching delegate; a handler that was never registered is ignored.
    /// </summary>
    public static void UnregisterContextHandler(HandbookContextHandler handler)
    {
        lock (_contextListLock)
        {
            if (_contextHandlers.Contains(handler))
            {
                _contextHandlers.Remove(handler);
            }
        }
    }

    public static void ClearContextHandlers()
    {
        lock (_contextListLock)
        {
            _contextHandlers.Clear();
        }
    }

    /// <summary>
    /// Rebuilds mHandbookContextEntries from scratch by calling every registered handler while
    /// holding the lock. A handler that registered or unregistered handlers would modify the list
    /// being enumerated, which List&lt;T&gt; rejects with an exception. Sorting happens after the
    /// lock is released.
    /// </summary>
    public void RefreshContextualHelp()
    {
        lock(_contextListLock)
        {
            mHandbookContextEntries.Clear();

            foreach (HandbookContextHandler handler in _contextHandlers)
            {
                List<HandbookContextEntry> entries = handler();

                foreach (HandbookContextEntry e in entries)
                {
                    // Entries are deduplicated with SameAs rather than by reference; a match keeps
                    // the first object seen and raises its Relevance to the highest value offered.
                    // For example, relevance 2 from one handler and 5 from another leave a single
                    // entry at 5.
                    bool found = false;
                    foreach (HandbookContextEntry existing in this.mHandbookContextEntries)
                    {
                        if (existing.SameAs(e))
                        {
                            if (e.Relevance > existing.Relevance)
                            {
                                existing.Relevance = e.Relevance;
                            }
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        mHandbookContextEntries.Add(e);
                    }
                }
            }
        }

        // Sort by relevance
        mHandbookContextEntries.Sort(HandbookContextEntry.RelevanceSorter);
    }

    /// <summary>
    /// Shows one page of the stored context entries; page 1 covers list positions 10 to 19,
    /// numbered 11 to 20. It only reads the list, so RefreshContextualHelp must run first. Each
    /// entry type is resolved against a different source, and an entry that matches nothing in its
    /// source adds no row, leaving a gap in the numbering.
    /// </summary>
    public void DisplayContext(int page)
    {
        AddTitle("Contextual Help");

        if (mHandbookContextEntries.Count == 0)
        {
            AddHeader("No contextual help available at the current time.");
            return;
        }

        int currentOffset = page * TOC_ENTRIES_PER_PAGE;

        List<Handbook.Chapter> chapters = script.mChapterList;

        // Pull a list of relevant research projects if survival
        List<ResearchDataEntry> eligibleProjects = new List<ResearchDataEntry>();
        List<ResearchDataEntry> completedProjects = new List<ResearchDataEntry>();
        // Outside survival both project lists stay empty, so project entries render nothing in
        // other game modes.
        if (WorldScript.meGameMode == eGameMode.eSurvival)
        {
            eligibleProjects = WorldScript.mLocalPlayer.mResearch.GetEligibleProjects();
            completedProjects = WorldScript.mLocalPlayer.mResearch.mKnownProjects;
        }

        for (int i = currentOffset; i < mHandbookContextEntries.Count && i < (currentOffset + TOC_ENTRIES_PER_PAGE); i++)
        {
            HandbookContextEntry entry = mHandbookContextEntries[i];

            switch (entry.Type)
            {
                // Guide entries name a chapter by its Handle; the matched chapter's list position
                // is recorded in entry.Index.
                case eHandbookContextType.Guide:
                    for (int j = 0; j < chapters.Count; j++)
                    {
                        Handbook.Chapter chapter = chapters[j];

                        if (chapter.Handle == entry.Name)
                        {
                            entry.Index = j;
                            AddTOCEntry(i+1, chapter.Icon, Color.white, chapter.Title, null, entry.Reason);
                            break;
                        }
                    }
                    break;

                case eHandbookContextType.Material:
                    // A negative ItemId marks a terrain cube, resolved by cube type and value
                    // instead of through the item table.
                    if (entry.ItemId < 0)
                    {
                        AddCubeTOC(i+1, entry.CubeType, entry.CubeValue, entry.Reason);
                    }
                    else
                    {
                        ItemEntry itemEntry = ItemEntry.mEntries[entry.ItemId];
                        AddTOCEntry(i+1, itemEntry.Sprite, Color.white, itemEntry.Name, null, entry.Reason);
                    }
                    break;

                case eHandbookContextType.EligibleProject:
                    // Project entries match on research Key; Index records the position in the
                    // eligible list, and the row background is tagged EligibleProject.
                    for (int j = 0; j < eligibleProjects.Count; j++)
                    {
                        ResearchDataEntry researchDataEntry = eligibleProjects[j];
                        if (researchDataEntry.Key == entry.Name)
                        {
                            entry.Index = j;
                            AddTOCEntry(i+1, researchDataEntry.IconName, Color.white, researchDataEntry.Name, "EligibleProject", entry.Reason);
                            break;
                        }
                    }
                    break;

                case eHandbookContextType.CompletedProject:
                    // Same match against the known list, tagged KnownProject, so the Index stored
                    // here refers to mKnownProjects.
                    for (int j = 0; j < completedProjects.Count; j++)
                    {
                        ResearchDataEntry researchDataEntry = completedProjects[j];
                        if (researchDataEntry.Key == entry.Name)
                        {
                            entry.Index = j;
                            AddTOCEntry(i+1, researchDataEntry.IconName, Color.white, researchDataEntry.Name, "KnownProject", entry.Reason);
                            break;
                        }
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Row numbers continue across pages: page 2 shows chapters 20 to 29, labelled 21 to 30.
    /// </summary>
    public void DisplayGuides(int page)
    {
        AddTitle("Guides");

        int currentOffset = page * TOC_ENTRIES_PER_PAGE;

        for (int i = currentOffset; i < script.mChapterList.Count && i < (currentOffset + TOC_ENTRIES_PER_PAGE); i++)
        {
            Handbook.Chapter chapter = script.mChapterList[i];
            AddTOCEntry(i + 1, chapter.Icon, Color.white, chapter.Title);
        }
    }

    /// <summary>
    /// Lists one row per category, using the representative icon and display name from the two
    /// static lookups below.
    /// </summary>
    public void DisplayMaterials(int page)
    {
        AddTitle("Materials Reference");

        int currentOffset = page * TOC_ENTRIES_PER_PAGE;

        for (int i = currentOffset; i < mCategoriesWithMaterials.Count && i < (currentOffset + TOC_ENTRIES_PER_PAGE); i++)
        {
            MaterialCategories category = mCategoriesWithMaterials[i];
            AddTOCEntry(i + 1, GetCategoryIcon(category), Color.white, GetCategoryName(category));
        }
    }

	/// <summary>
	/// Maps a category to the sprite name of a representative material; any category not listed
	/// falls through to the final sprite.
	/// </summary>
	public static string GetCategoryIcon( MaterialCategories category )
	{
		if (category == MaterialCategories.Cube)
		{
			return "Grass";
		}
        else if (category == MaterialCategories.Ore)
		{
			return "Iron Ore_Sparse";
		}
		else if (category == MaterialCategories.CraftingIngredient)
		{
			return "Tin Bar";
		}
		else if (category == MaterialCategories.Machine)
		{
			return "Ore Extractor";
		}
		else if (category == MaterialCategories.SuitUpgrade)
		{
			return "Suit Power Pack MK1";
		}
		else if (category == MaterialCategories.ArtherUpgrade)
		{
			return "ARTHER Power Core";
		}
		else if (category == MaterialCategories.MachineUpgrade)
		{
			return "Basic Drill Motor";
		}
		else if (category == MaterialCategories.Consumable)
		{
			return "ResearchPod_Basic";
		}
		else if (category == MaterialCategories.Minecarts)
		{
			return "Minecart";
		}
		else if (category == MaterialCategories.Manufacturing)
		{
			return "Manufacturing Plant";
		}
		else if (category == MaterialCategories.Rockets)
		{
			return "Basic Rocket Engine";
		}

		return "Antimatter Drill Motor";
	}

	/// <summary>
	/// Only the first seven categories get custom names; the rest use the enum member name, so
	/// Consumable shows as Consumable.
	/// </summary>
	public static string GetCategoryName( MaterialCategories category )
	{
		if (category == MaterialCategories.Cube)
		{
			return "Materials";
		}
        else if (category == MaterialCategories.Ore)
		{
			return "Ores";
		}
		else if (category == MaterialCategories.CraftingIngredient)
		{
			return "Crafting Ingredients";
		}
		else if (category == MaterialCategories.Machine)
		{
			return "Machines";
		}
		else if (category == MaterialCategories.SuitUpgrade)
		{
			return "Suit Upgrades";
		}
		else if (category == MaterialCategories.ArtherUpgrade)
		{
			return "ARTHER Upgrades";
		}
		else if (category == MaterialCategories.MachineUpgrade)
		{
			return "Machine Upgrades";
		}

		return category.ToString();
	}

    /// <summary>
    /// Pages through one combined list that places cubes before items, numbering rows across both.
    /// After the cube loop, both counters are shifted by cubes.Count so the item loop indexes items
    /// from zero while keeping the same page window. Example with 15 cubes, 20 items and page 1:
    /// cubes 10 to 14 give rows 11 to 15, then totalEntries becomes 0 and currentOffset -5, so
    /// items 0 to 4 give rows 16 to 20.
    /// </summary>
    public void DisplayMaterialCategory( MaterialCategories category, int page, List<CubeType> cubes, List<int> items )
    {
        AddTitle(GetCategoryName(category));

        int currentOffset = page * TOC_ENTRIES_PER_PAGE;
        // Fixed row-number base for this page; currentEntries counts the rows already placed, so
        // numbering runs on from cubes into items.
        int firstNumber = currentOffset;
        int currentEntries = 0;
        int totalEntries = currentOffset;

        // Display cubes first
        for (; totalEntries < cubes.Count && totalEntries < (currentOffset + TOC_ENTRIES_PER_PAGE); totalEntries++)
        {
            CubeType ct = cubes[totalEntries];
            AddCubeTOC(currentEntries + firstNumber + 1, ct.type, (ushort)ct.value);
            currentEntries++;
        }

        // On page 0 with 15 cubes, this leaves totalEntries at -5 and the window end at -15 + 10 =
        // -5, so the item loop adds nothing.
        totalEntries -= cubes.Count;
        currentOffset -= cubes.Count;

        for (; totalEntries < items.Count && totalEntries < (currentOffset + TOC_ENTRIES_PER_PAGE); totalEntries++)
        {
            ItemEntry itemEntry = ItemEntry.mEntries[items[totalEntries]];
            AddTOCEntry(currentEntries + firstNumber + 1, itemEntry.Sprite, Color.white, itemEntry.Name);
            currentEntries++;
        }
    }

    /// <summary>
    /// Pages come in two runs: eligible projects first, then completed ones. With 23 eligible
    /// projects, pages 0 to 2 show eligible ones and page 3 becomes the first completed page, at
    /// offset (3 - 3) * 10 = 0. Row backgrounds carry an EligibleProject or KnownProject tag in
    /// their names.
    /// </summary>
    public void DisplayResearchProjects(int page)
    {
        // First get eligible projects
        List<ResearchDataEntry> projects = WorldScript.mLocalPlayer.mResearch.GetEligibleProjects();
        int pages = GetEligibleResearchProjectPages();
        if (page < pages)
        {
            AddTitle("Available Projects");

            int currentOffset = page * TOC_ENTRIES_PER_PAGE;

            for (int i = currentOffset; i < projects.Count && i < (currentOffset + TOC_ENTRIES_PER_PAGE); i++)
            {
                ResearchDataEntry entry = projects[i];
                AddTOCEntry(i + 1, entry.IconName, Color.white, entry.Name, "EligibleProject");
            }
        }
        else
        {
            AddTitle("Completed Research");

            List<ResearchDataEntry> known = WorldScript.mLocalPlayer.mResearch.mKnownProjects;
            if (known.Count == 0)
            {
                // This empty page is why GetKnownResearchProjectPages reports one page for zero
                // completed projects.
                AddHeader("No projects completed yet. Visit the research station.");
                return;
            }

            int currentOffset = (page-pages) * TOC_ENTRIES_PER_PAGE;

            for (int i = currentOffset; i < known.Count && i < (currentOffset + TOC_ENTRIES_PER_PAGE); i++)
            {
                ResearchDataEntry entry = known[i];
                AddTOCEntry(i + 1, entry.IconName, Color.white, entry.Name, "KnownProject");
            }
        }
    }

    /// <summary>
    /// Handles one page of a research entry's multi-part view. Pages run in this order: chapter
    /// pages (or one description page when there is no chapter), then one laboratory page if
    /// requiresLaboratory, then recipe pages of ten. Example: no chapter, laboratory required and
    /// 23 recipes give page 0 description, page 1 lab requirements, and pages 2 to 4 recipes, so
    /// page 3 shows recipes 10 to 19. A page outside all these ranges adds nothing.
    /// </summary>
    public void DisplayResearchEntryDetails(ResearchDataEntry entry, bool known, Handbook.Chapter chapter, bool requiresLaboratory, List<CraftData> recipes, int page)
    {
        int chapterPageCount = 1;
        // A chapter with no pages still counts as one description page.
        if (chapter != null && chapter.Pages.Length > 0)
        {
            chapterPageCount = chapter.Pages.Length;
        }
        
        if (page >= 0 && page < chapterPageCount)
        {
            // If there's a chapter guide for this page, then display that guide
            if (chapter != null && chapter.Pages.Length > 0)
            {
                DisplayPage(chapter.Pages[page]);
            }
            else
            {
                AddTitle(entry.Name);
                AddIcon(entry.IconName, Color.white, Handbook.AlignmentEnum.Center, null);

                // Once the research is known, the post-description wins; otherwise the
                // pre-description is used, then a placeholder.
                if (!string.IsNullOrEmpty(entry.PostDescription) && known)
                {
				    AddParagraph(entry.PostDescription);
				}
				else if (!string.IsNullOrEmpty(entry.PreDescription))
				{
				    AddParagraph(entry.PreDescription);
				}
                else
                {
				    AddParagraph("The helpfile for this has not yet been implemented, sorry!");
                }

                if (!known)
                {
                    AddHeader("The player does not know this material");
                }
            }
        }

        // Check if laboratory recipe, and if so, display recipe
        if (requiresLaboratory)
        {
            // The lab page sits right after the last chapter or description page.
            int showPage = chapterPageCount;
            if (page == showPage)
            {
                // The lab icon links to the Laboratory material key.
                AddIcon("Laboratory Component", Color.white, Handbook.AlignmentEnum.Center, GetLinkText("Laboratory"));
                AddHeader("Laboratory recipe");
                AddParagraph("Requirements:");

                for (int i = 0; i < entry.ProjectItemRequirements.Count; i++)
                {
                    ProjectItemRequirement pir = entry.ProjectItemRequirements[i];
                    string amount = pir.Amount.ToString();

                    string iconName;
                    Color iconColor;
                    string name;

                    string desc;
                    bool hidden = false;
                    bool known2 = false;
                    string link = string.Empty;

                    // A non-negative ItemID means an item requirement; otherwise the requirement
                    // names a cube type and value looked up in TerrainData.
                    if (pir.ItemID >= 0)
                    {
                        ItemEntry ie = ItemEntry.mEntries[pir.ItemID];
                        iconName = ie.Sprite;
                        iconColor = Color.white;

                        name = ie.Name;

                        desc = ie.Description;
                        hidden = ie.Hidden;
                        known2 = WorldScript.mLocalPlayer.mResearch.IsKnown(pir.ItemID);
                        link = GetLinkText(ie.Key);
                    }
                    else
                    {
                        TerrainDataEntry tde = TerrainData.mEntries[(int)pir.CubeType];

                        string key = tde.Key;
                        hidden = tde.Hidden;
                        known2 = WorldScript.mLocalPlayer.mResearch.IsKnown(pir.CubeType, pir.CubeValue);

                        // A matching value entry overrides the type's icon, name and key, and an
                        // empty value description falls back to the type's description.
                        TerrainDataValueEntry tdve = tde.GetValue(pir.CubeValue);
                        if (tdve != null)
                        {
                            iconName = tdve.IconName;
                            name = tdve.Name;
                            desc = tdve.Description;
                            if (string.IsNullOrEmpty(desc))
                            {
                                desc = tde.Description;
                            }

                            key = tdve.Key;
                        }
                        else
                        {
                            iconName = tde.IconName;
                            name = tde.Name;
                            desc = tde.Description;
                        }

                        iconColor = Color.white;
                        // Colourised cube types tint the icon by the cube value.
                        if (CubeHelper.IsColorised(pir.CubeType))
                        {
                            iconColor = PlayerPainter.FromValue(pir.CubeValue);
                        }

                        link = GetLinkText(key);
                    }

                    // Each requirement becomes a row that shows its amount in the number slot and
                    // has a background named as a link to the material.
                    AddRecipeCostEntry(amount, iconName, iconColor, name, link);
                }
            }
        }

        if (recipes != null && recipes.Count > 0)
        {
            // Recipe pages start after the chapter pages and the optional lab page.
            int basePage = chapterPageCount;
            if (requiresLaboratory)
            {
                basePage++;
            }
            // Ceiling division: 23 recipes make 2 full pages plus 1 partial page, 3 in all.
            int recipePageCount = recipes.Count / TOC_ENTRIES_PER_PAGE;
            if (recipes.Count % TOC_ENTRIES_PER_PAGE > 0)
            {
                recipePageCount++;
            }

            if (page >= basePage && page < (basePage + recipePageCount))
            {
                if (this.script != null)
                {
                    // Hands the full recipe list to the panel whenever a recipe page is shown.
                    this.script.mSelectedRecipes = recipes;
                }
                // Converts the page to a zero-based recipe page.
                DisplayUnlockedRecipes(recipes, page - basePage, entry.Key);
            }
        }
    }

    /// <summary>
    /// Row numbers are absolute within the recipe list, so page 1 rows read 11 to 20. Recipes with
    /// a positive ResearchCost get a yellow second line stating the extra RP.
    /// </summary>
    public void DisplayUnlockedRecipes(List<CraftData> recipes, int page, string sourceResearchKey)
    {
	    AddTitle("Unlocked Recipes");

        int currentOffset = page * TOC_ENTRIES_PER_PAGE;
        int currentEntries = 0;
        int totalEntries = currentOffset;

        for (; totalEntries < recipes.Count && totalEntries < (currentOffset + TOC_ENTRIES_PER_PAGE); totalEntries++)
        {
            CraftData craftData = recipes[totalEntries];

            string additionalCost = null;
            if (craftData.ResearchCost > 0)
            {
                additionalCost = "Costs an additional " + craftData.ResearchCost + " RP to research.";
            }

            // A non-negative CraftableItemType means an item result; otherwise the result is a
            // cube type and value.
            if (craftData.CraftableItemType >= 0)
            {
                string iconName = CraftData.GetIconName(craftData);

                AddTOCEntry(currentEntries + currentOffset + 1, iconName, Color.white, craftData.CraftedName, null, additionalCost);
            }
            else
            {
                AddCubeTOC(currentEntries + currentOffset + 1, craftData.CraftableCubeType, craftData.CraftableCubeValue, additionalCost);
            }
            currentEntries++;
        }
    }

    /// <summary>
    /// Sum of both runs used by DisplayResearchProjects; for example, 23 eligible and 0 known give
    /// 3 + 1 = 4.
    /// </summary>
    public int GetTotalResearchPages()
    {
        return GetEligibleResearchProjectPages() + GetKnownResearchProjectPages();
    }

    /// <summary>
    /// Ceiling of the eligible count over ten; zero eligible projects give zero pages, so page 0
    /// goes straight to completed research.
    /// </summary>
    public int GetEligibleResearchProjectPages()
    {
        List<ResearchDataEntry> projects = WorldScript.mLocalPlayer.mResearch.GetEligibleProjects();
        int pages = projects.Count / TOC_ENTRIES_PER_PAGE;
        if (projects.Count % TOC_ENTRIES_PER_PAGE > 0)
        {
            pages++;
        }

        return pages;
    }

    /// <summary>
    /// Never less than one, so the page for no completed projects is always reachable.
    /// </summary>
    public int GetKnownResearchProjectPages()
    {
        int count = WorldScript.mLocalPlayer.mResearch.mKnownProjects.Count;
        if (count == 0)
        {
            return 1;
        }

        int pages = count / TOC_ENTRIES_PER_PAGE;
        if (count % TOC_ENTRIES_PER_PAGE > 0)
        {
            pages++;
        }

        return pages;
    }

    public void AddCubeTOC(int offset, ushort cubeType, ushort cubeValue)
    {
        AddCubeTOC(offset, cubeType, cubeValue, null);
    }

    /// <summary>
    /// Resolves a cube's display name and icon, preferring the entry for the specific value and
    /// falling back to the type entry when GetValue returns null; colourised types are tinted by
    /// value.
    /// </summary>
    public void AddCubeTOC(int offset, ushort cubeType, ushort cubeValue, string reason)
    {
        string name;
        string icon;

        TerrainDataEntry loEntry = TerrainData.mEntries[(int)cubeType];
        TerrainDataValueEntry loValueEntry = loEntry.GetValue(cubeValue);
        if (loValueEntry != null)
        {
            name = loValueEntry.Name;
            icon = loValueEntry.IconName;
        }
        else
        {
            name = loEntry.Name;
            icon = loEntry.IconName;
        }

        Color color = Color.white;
        if (CubeHelper.IsColorised(cubeType))
        {
            color = PlayerPainter.FromValue(cubeValue);
        }

        AddTOCEntry(offset, icon, color, name, null, reason);
    }

    /// <summary>
    /// Shows a detail page for a material key. The key is first tried as an item key; otherwise it
    /// is treated as a terrain key, and the paintable, passable and burnable notes apply only to
    /// cubes. An empty description becomes a placeholder, and hidden or unknown materials get a
    /// warning header.
    /// </summary>
    public void DisplayMaterialEntryDetails(string materialKey)
    {
        // First detect if it's an item or a terrain block
        string iconName;
        Color iconColor;

        string name;
        string desc;
        bool hidden = false;
        bool known = false;
        bool paintable = false;
        bool passible = false;
        bool highCalorie = false;

        int itemId = -1;
        ushort cubeType = 0;
        ushort cubeValue = 0;

        ItemEntry itemEntry;
        if (ItemEntry.mEntriesByKey.TryGetValue(materialKey, out itemEntry))
        {
            itemId = itemEntry.ItemID;
            iconName = itemEntry.Sprite;
            iconColor = Color.white;

            name = itemEntry.Name;
            desc = itemEntry.Description;
            hidden = itemEntry.Hidden;
            known = WorldScript.mLocalPlayer.mResearch.IsKnown(itemEntry.ItemID);
        }
        else 
        {
            TerrainDataEntry cubeEntry;
            TerrainDataValueEntry valueEntry;
            // The key must resolve here, because cubeEntry is used below without a null check.
            TerrainData.GetCubeByKey(materialKey, out cubeEntry, out valueEntry);

            cubeType = cubeEntry.CubeType;
            cubeValue = cubeEntry.DefaultValue;

            hidden = cubeEntry.Hidden;
            // Known status is checked by key for cubes, and by ID for items.
            known = WorldScript.mLocalPlayer.mResearch.IsKnown(materialKey);

            if (valueEntry != null)
            {
                cubeValue = valueEntry.Value;
                iconName = valueEntry.IconName;
                name = valueEntry.Name;
                desc = valueEntry.Description;
                if (string.IsNullOrEmpty(desc))
                {
                    desc = cubeEntry.Description;
                }
            }
            else
            {
                iconName = cubeEntry.IconName;
                name = cubeEntry.Name;
                desc = cubeEntry.Description;
            }

            iconColor = Color.white;
            if (CubeHelper.IsColorised(cubeEntry.CubeType))
            {
                // The tint uses the value entry's value if one matched, else the type's default
                // value.
                iconColor = PlayerPainter.FromValue(valueEntry == null ? cubeEntry.DefaultValue : valueEntry.Value);
            }

            paintable = CubeHelper.IsPaintable(cubeEntry.CubeType);
            passible = CubeHelper.IsTypeConsideredPassable(cubeEntry.CubeType);
            highCalorie = CubeHelper.IsHighCalorie(cubeEntry.CubeType);
        }

        AddIcon(iconName, iconColor, Handbook.AlignmentEnum.Center, null);
        AddHeader(name);

        if (!string.IsNullOrEmpty(desc))
        {
            AddParagraph(desc);
        }
        else
        {
            AddParagraph("The helpfile for this has not yet been implemented, sorry!");
        }

        if (hidden)
        {
            AddHeader("This material is hidden");
        }

        if (!known)
        {
            AddHeader("The player does not know this material");
        }

        if (paintable)
        {
            AddParagraph("This material is paintable with the paint gun");
        }

        if (passible)
        {
            AddParagraph("This material does not block movement");
        }

        if (highCalorie)
        {
            AddParagraph("This material can be burned for power in the Central Power Hub or Pyrothermic Generator");
        }
    }

    /// <summary>
    /// The three recipe-set helpers share one lookup order: a registered RecipeSet first, then the
    /// special Laboratory name, then a fallback (the Unknown icon, the set string itself, or no
    /// link).
    /// </summary>
    public static string GetRecipeSetIcon(string set)
    {
        RecipeSet recipeSet = CraftData.GetRecipeSet(set);
        if (recipeSet != null)
        {
            return recipeSet.Icon;
        }
        else if (set == "Laboratory")
        {
            return "Laboratory";
        }

        return "Unknown";
    }

    public static string GetRecipeSetName(string set)
    {
        RecipeSet recipeSet = CraftData.GetRecipeSet(set);
        if (recipeSet != null)
        {
            return recipeSet.Name;
        }
        else if (set == "Laboratory")
        {
            return "Laboratory";
        }

        return set.ToString();
    }

    public static string GetRecipeSetLink(string set)
    {
        RecipeSet recipeSet = CraftData.GetRecipeSet(set);
        if (recipeSet != null)
        {
            return GetLinkText(recipeSet.MachineKey);
        }
        else if (set == "Laboratory")
        {
            return GetLinkText("Laboratory");
        }

        return null;
    }

    /// <summary>
    /// Draws a recipe: the machine icon linked to its machine, cost rows, then the product and any
    /// hint. In survival each cost is checked against research, and an unknown cost shows Unknown
    /// Material, a ? amount, the Unknown icon and a link of -. Outside survival every cost counts
    /// as known.
    /// </summary>
    public void DisplayRecipe(CraftData lData)
    {
        AddIcon(GetRecipeSetIcon(lData.RecipeSet), Color.white, Handbook.AlignmentEnum.Center, GetRecipeSetLink(lData.RecipeSet));
        AddHeader(GetRecipeSetName(lData.RecipeSet) + " recipe");

        AddParagraph("Costs:");
        if (lData.Costs != null)
        {
            foreach (CraftCost cost in lData.Costs)
            {
                string icon = "Unknown";
                Color color = CraftData.GetIconColor(cost);

                string amount = "-";

                string name = "Unknown Material";
                string splat = "?";
                bool known = true;

                if (CheckResearch())
                {
                    if (cost.ItemType >= 0)
                    {
                        known = WorldScript.mLocalPlayer.mResearch.IsKnown(cost.ItemType);
                    }
                    else
                    {
                        known = WorldScript.mLocalPlayer.mResearch.IsKnown(cost.CubeType, cost.CubeValue);
                    }
                }

                if (known)
                {
                    name = cost.Name;
                    icon = CraftData.GetIconName(cost);
                    // Despite its name, amount holds the link text passed as the row's link.
                    amount = GetLinkText(cost.Key);

                    int actualAmount = (int)cost.Amount;
                    // Only Smelter and Refinery costs scale with difficulty, rounded up: 4 units
                    // show 6 at factor 1.5, and 3 at factor 0.6 because 2.4 rounds up.
                    if (lData.RecipeSet == "Smelter" || lData.RecipeSet == "Refinery")
                    {
                        actualAmount = (int)Mathf.Ceil(((float)actualAmount) * DifficultySettings.mrResourcesFactor);
                    }

                    splat = actualAmount.ToString();
                }

                AddRecipeCostEntry(splat, icon, color, name, amount);
            }
        }

        AddSpacer();

        AddQuote("This recipe creates:");
        AddIcon(CraftData.GetIconName(lData), CraftData.GetIconColor(lData), Handbook.AlignmentEnum.Center, GetLinkText(lData.CraftedKey));

        // The amount is prefixed only when more than one item is made.
        if (lData.CraftedAmount > 1)
        {
            AddHeader(lData.CraftedAmount.ToString() + " " + lData.CraftedName);
        }
        else
        {
            AddHeader(lData.CraftedName);
        }

        if (!string.IsNullOrEmpty(lData.Hint))
        {
            AddSpacer();

            AddParagraph("Hint:");
            AddParagraph(lData.Hint);
        }
    }

    /// <summary>
    /// Turns a link target into link text, checking Material before Chapter. If ItemEntry.IsItem or
    /// TerrainData.IsCubeOrValue accepts the material string, it is used directly as the key;
    /// otherwise it is looked up as an item name, then as a cube name, and converted to that key.
    /// Returns null when nothing resolves.
    /// </summary>
    public string GetLinkText(Handbook.LinkTarget target)
    {
        if (target.Material != null)
        {
            // Detect if it's an item, ID, key or cube name
            if (ItemEntry.IsItem(target.Material))
            {
                return GetLinkText(target.Material);
            }
            else if (TerrainData.IsCubeOrValue(target.Material))
            {
                return GetLinkText(target.Material);
            }
            else
            {
                // The warning flag is switched off only around this name lookup and set back to
                // true afterwards.
                ItemEntry.mbGiveNonCacheWarning = false;
                int itemId = ItemEntry.GetIDFromName(target.Material, false);
                ItemEntry.mbGiveNonCacheWarning = true;

                if (itemId >= 0)
                {
                    string materialKey = ItemEntry.mEntries[itemId].Key;
                    return GetLinkText(materialKey);
                }
                else
                {
                    string cubeKey = TerrainData.GetCubeKeyForName(target.Material);

                    if (cubeKey != null)
                    {
                        return GetLinkText(cubeKey);
                    }
                }
            }
        }
        else if (target.Chapter != null)
        {
            int chapterIndex = HandbookXML.GetChapterIndex(target.Chapter, script.mChapterList);
            Handbook.Chapter chapter = script.mChapterList[chapterIndex];

            if (chapter != null)
            {
                // An anchor takes priority over a page number.
                if (target.Anchor != null)
                {
                    return GetLinkText(chapter, target.Anchor);
                }
                else
                {
                    return GetLinkText(chapter, target.Page);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Produces chapter, handle, page and number joined together; handle Intro and page 2 give
    /// chapterIntropage2.
    /// </summary>
    public static string GetLinkText(Handbook.Chapter chapter, int page)
    {
        return string.Format("{0}{1}{2}{3}", LinkChapter, chapter.Handle, LinkPage, page);
    }

    /// <summary>
    /// Inserts the LinkAnchor constant between the handle and the anchor name.
    /// </summary>
    public static string GetLinkText(Handbook.Chapter chapter, string anchor)
    {
        return string.Format("{0}{1}{2}{3}", LinkChapter, chapter.Handle, LinkAnchor, anchor);
    }

    /// <summary>
    /// A key of Ore gives materialOre; with the Link prefix added by the Add* helpers, the object
    /// is named LinkmaterialOre.
    /// </summary>
    public static string GetLinkText(string materialKey)
    {
        return string.Format("{0}{1}", LinkMaterial, materialKey);
    }

    /// <summary>
    /// Adds each paragraph of a page in order, skipping any whose research requirements the player
    /// lacks.
    /// </summary>
    public void DisplayPage(Handbook.Page page)
    {
        Debug.Log("Show page with " + page.Paragraphs.Length + " paragraphs");

        foreach (Handbook.ParagraphBase pb in page.Paragraphs)
        {
            if (!AreResearchRequirementsKnown(pb.ResearchRequirements))
            {
                continue;
            }

            AddSection(pb);
        }
    }

    /// <summary>
    /// A null list means no requirements. Keys that do not resolve to a research entry are ignored,
    /// so only existing entries can hide a paragraph, and the first unmet one returns false.
    /// </summary>
    public bool AreResearchRequirementsKnown(List<string> researchRequirements)
    {
        if (researchRequirements != null)
        {
            foreach (string key in researchRequirements)
            {
                ResearchDataEntry requiredEntry = ResearchDataEntry.GetResearchDataEntry(key);
                if (requiredEntry != null)
                {
                    if (!WorldScript.mLocalPlayer.mResearch.IsKnown(requiredEntry))
                    {
                        return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Returns every placed object to the manager matching its HandbookEntryScript type, so each
    /// object must carry that script. Call this before building the next page, or new elements will
    /// stack below the old ones.
    /// </summary>
    public void ClearCurrentPage()
    {
        foreach (GameObject obj in mCurrentPageEntries)
        {
            HandbookEntryScript entryScript = obj.GetComponent<HandbookEntryScript>();

            if (entryScript.type == HandbookEntryScript.EntryType.Title)
            {
                mTitleManager.ReleaseObject(obj);
            }
            else if (entryScript.type == HandbookEntryScript.EntryType.Heading)
            {
                mHeaderManager.ReleaseObject(obj);
            }
            else if (entryScript.type == HandbookEntryScript.EntryType.Paragraph)
            {
                mParagraphManager.ReleaseObject(obj);
            }
            else if (entryScript.type == HandbookEntryScript.EntryType.Icon)
            {
                mIconManager.ReleaseObject(obj);
            }
            else if (entryScript.type == HandbookEntryScript.EntryType.HelpImage)
            {
                mImageManager.ReleaseObject(obj);
            }
            else if (entryScript.type == HandbookEntryScript.EntryType.TwoColumnParagraph)
            {
                mTwoColumnManager.ReleaseObject(obj);
            }
            else if (entryScript.type == HandbookEntryScript.EntryType.Quote)
            {
                mQuoteManager.ReleaseObject(obj);
            }
            else if (entryScript.type == HandbookEntryScript.EntryType.Link)
            {
                mLinkManager.ReleaseObject(obj);
            }
            else if (entryScript.type == HandbookEntryScript.EntryType.TOCBackground)
            {
                mTOCBackgroundManager.ReleaseObject(obj);
            }
            else if (entryScript.type == HandbookEntryScript.EntryType.TOCIcon)
            {
                mTOCIconManager.ReleaseObject(obj);
            }
            else if (entryScript.type == HandbookEntryScript.EntryType.TOCNumber)
            {
                mTOCNumberManager.ReleaseObject(obj);
            }
            else if (entryScript.type == HandbookEntryScript.EntryType.TOCTitle)
            {
                mTOCTitleManager.ReleaseObject(obj);
            }
        }

        mCurrentPageEntries.Clear();
        // The next page starts from offset zero.
        currentYOffset = 0;
    }

        
    /* produce an entry 
     *                      <TOC Background> 
     *    TOC Icon <number label>  TOC Title</number>
     */

    private void AddTOCEntry(int number, string iconName, Color iconColor, string titleText)
    {
        AddTOCEntry(number, iconName, iconColor, titleText, null);
    }

    /// <summary>
    /// All four parts share one vertical position: number, title and icon only take the current
    /// offset, and only the background advances it, by its own height plus spacing.
    /// </summary>
    private void AddTOCEntry(int number, string iconName, Color iconColor, string titleText, string type)
    {
        AddTOCNumber(number.ToString());
        AddTOCTitle(titleText);
        AddTOCIcon(iconName, iconColor);
        AddTOCBackground(number, type);
    }

    /// <summary>
    /// Same layout with an optional reason line under the title.
    /// </summary>
    private void AddTOCEntry(int number, string iconName, Color iconColor, string titleText, string type, string reason)
    {
        AddTOCNumber(number.ToString());
        AddTOCTitle(titleText, reason);
        AddTOCIcon(iconName, iconColor);
        AddTOCBackground(number, type);
    }

    /// <summary>
    /// A recipe cost row reuses the TOC row layout: the amount goes in the number slot, and the
    /// background becomes a link.
    /// </summary>
    private void AddRecipeCostEntry(string amount, string iconName, Color iconColor, string titleText, string linkText)
    {
        AddTOCNumber(amount);
        AddTOCTitle(titleText);
        AddTOCIcon(iconName, iconColor);
        AddRecipeBackground(linkText);
    }

    /// <summary>
    /// Dispatches on the concrete paragraph type; a type not listed here adds nothing. Icon colours
    /// come from the paragraph's red, green and blue with full alpha, and link and icon targets go
    /// through GetLinkText.
    /// </summary>
    private void AddSection(Handbook.ParagraphBase pb)
    {
        if (pb is Handbook.Title)
        {
            AddTitle(((Handbook.Title)pb).Text);
        }
        else if (pb is Handbook.Header)
        {
            AddHeader(((Handbook.Header)pb).Text);
        }
        else if (pb is Handbook.Paragraph)
        {
            AddParagraph(((Handbook.Paragraph)pb).Text);
        }
        else if (pb is Handbook.Quote)
        {
            AddQuote(((Handbook.Quote)pb).Text);
        }
        else if (pb is Handbook.Link)
        {
            Handbook.Link lLink = (Handbook.Link)pb;
            string linkText = GetLinkText(lLink.Target);
            AddLink(linkText, lLink.Text);
        }
        else if (pb is Handbook.TwoColumnParagraph)
        {
            Handbook.TwoColumnParagraph tc = (Handbook.TwoColumnParagraph)pb;
            AddTwoColumnParagraph(tc.Left, tc.Right);
        }
        else if (pb is Handbook.Icon)
        {
            Handbook.Icon p = (Handbook.Icon)pb;
            Color color = new Color(p.Red, p.Green, p.Blue, 1.0f);

            string linkText = null;
            if (p.Target != null)
            {
                linkText = GetLinkText(p.Target);
            }

            AddIcon(p.Name, color, p.Alignment, linkText);
        }
        else if (pb is Handbook.HelpImage)
        {
            Handbook.HelpImage hi = (Handbook.HelpImage)pb;
            AddHelpImage(hi.Name);
        }
        else if (pb is Handbook.Spacer)
        {            
            AddSpacer();
        }
    }

    /// <summary>
    /// Leaves 10 units plus the 5-unit spacing, 15 in total.
    /// </summary>
    private void AddSpacer()
    {
        BumpOffset((float) HandbookManager.SPACER_HEIGHT );
    }

    /// <summary>
    /// Title, header, paragraph and quote share one pattern: take an object, shift it to the
    /// current offset, set the text, then advance by the label's height plus spacing. A 30-unit
    /// label moves the next element 35 units down.
    /// </summary>
    private void AddTitle(string text)
    {
        GameObject titleObject = mTitleManager.GetObject();
        AddYOffset(titleObject);

        UILabel titleLabel = titleObject.GetComponent<UILabel>();
        titleLabel.text = text;
        BumpOffset(Util.GetLabelHeight(titleLabel));

        mCurrentPageEntries.Add(titleObject);
    }

    private void AddHeader(string text)
    {
        GameObject headerObject = mHeaderManager.GetObject();
        AddYOffset(headerObject);

        UILabel headerLabel = headerObject.GetComponent<UILabel>();
        headerLabel.text = text;
        BumpOffset(Util.GetLabelHeight(headerLabel));

        mCurrentPageEntries.Add(headerObject);
    }

    private void AddParagraph(string text)
    {
        GameObject paragraphObject = mParagraphManager.GetObject();
        AddYOffset(paragraphObject);

        UILabel paraLabel = paragraphObject.GetComponent<UILabel>();
        paraLabel.text = text;
        BumpOffset(Util.GetLabelHeight(paraLabel));

        mCurrentPageEntries.Add(paragraphObject);
    }

    private void AddQuote(string text)
    {
        GameObject quoteObject = mQuoteManager.GetObject();
        AddYOffset(quoteObject);

		UILabel quoteLabel = quoteObject.GetComponent<UILabel>();
		quoteLabel.text = text;
		BumpOffset(Util.GetLabelHeight(quoteLabel));

		mCurrentPageEntries.Add(quoteObject);
    }

    /// <summary>
    /// Advances by the taller column so the next element clears both.
    /// </summary>
    private void AddTwoColumnParagraph(string left, string right)
    {
        GameObject twoColumnObject = mTwoColumnManager.GetObject();
        AddYOffset(twoColumnObject);

        HandbookTwoColumnScript script = twoColumnObject.GetComponent<HandbookTwoColumnScript>();
        script.Left.text = left;
        script.Right.text = right;

        float leftHeight = Util.GetLabelHeight(script.Left);
        float rightHeight = Util.GetLabelHeight(script.Right);

        BumpOffset(Mathf.Max(leftHeight, rightHeight));

        mCurrentPageEntries.Add(twoColumnObject);
    }

    /* Link Text format
     * material [key]
     * chapter chaptername page [key]
     */

    private void AddLink(string linkText, string text)
    {
        Debug.Log("Link: " + linkText + " text: " + text);

        GameObject linkObject = mLinkManager.GetObject();
        AddYOffset(linkObject);

        HandbookLinkScript linkScript = linkObject.GetComponent<HandbookLinkScript>();
        linkScript.Link.text = text;
        // Names the label's GameObject Link plus the link text, for example Linkmaterial followed
        // by the key.
        linkScript.Link.name = Link + linkText;
        BumpOffset(Util.GetLabelHeight(linkScript.Link));

        mCurrentPageEntries.Add(linkObject);
    }

    /// <summary>
    /// Places an icon at the current offset and at the fixed x for its alignment. It names the icon
    /// Link plus the link text (just Link when linkText is null), then advances by the sprite's
    /// scaled height.
    /// </summary>
    private void AddIcon(string spriteName, Color color, Handbook.AlignmentEnum alignment, string linkText)
    {
        GameObject iconObject = mIconManager.GetObject();
        AddYOffset(iconObject);
        iconObject.name = Link + linkText;

        float xOffset = IconAlignmentLeft;
        if (alignment == Handbook.AlignmentEnum.Center)
        {
            xOffset = IconAlignmentCenter;
        }
        else if (alignment == Handbook.AlignmentEnum.Right)
        {
            xOffset = IconAlingmentRight;
        }

        SetXOffset(iconObject, xOffset);

        UISprite iconSprite = iconObject.GetComponent<UISprite>();
        iconSprite.type = UISprite.Type.Filled;
        Util.SetNGUIIcon(iconSprite, spriteName);
        iconSprite.color = color;

        // The height is the relative size times the local scale in y.
        float bump = iconSprite.relativeSize.y * iconSprite.cachedTransform.localScale.y;

        BumpOffset(bump);
        mCurrentPageEntries.Add(iconObject);
    }

    /// <summary>
    /// Help images are scaled to their atlas sprite's inner size before their height is measured.
    /// </summary>
    private void AddHelpImage(string spriteName)
    {
        GameObject imageObject = mImageManager.GetObject();
        AddYOffset(imageObject);

        UISprite iconSprite = imageObject.GetComponent<UISprite>();
        Util.SetNGUIHelpImage(iconSprite, spriteName);

        UIAtlas.Sprite spriteAtlas = iconSprite.GetAtlasSprite();
        iconSprite.cachedTransform.localScale = new Vector3(spriteAtlas.inner.width, spriteAtlas.inner.height, 1);

        float bump = iconSprite.relativeSize.y * iconSprite.cachedTransform.localScale.y;

        BumpOffset(bump);
        mCurrentPageEntries.Add(imageObject);
    }

    /// <summary>
    /// No advance here: the background placed last in the row moves the offset.
    /// </summary>
    private void AddTOCNumber(string number)
    {
        GameObject numberObject = mTOCNumberManager.GetObject();
        AddYOffset(numberObject);

        UILabel numberLabel = numberObject.GetComponent<UILabel>();
        numberLabel.text = number;

        mCurrentPageEntries.Add(numberObject);
    }

    private void AddTOCTitle(string text)
    {
        AddTOCTitle(text, null);
    }

    /// <summary>
    /// The optional reason gets a second title object placed 24 units below the row. It applies the
    /// offset by hand rather than through AddYOffset, and is coloured yellow against the white
    /// title.
    /// </summary>
    private void AddTOCTitle(string text, string reason)
    {
        GameObject titleObject = mTOCTitleManager.GetObject();
        AddYOffset(titleObject);

        UILabel titleLabel = titleObject.GetComponent<UILabel>();
        titleLabel.text = text;
        // Don't bump offset for TOC, we know the static size of the element.
        titleLabel.color = Color.white;
        mCurrentPageEntries.Add(titleObject);

        if (!string.IsNullOrEmpty(reason))
        {
            GameObject reasonObject = mTOCTitleManager.GetObject();
            Vector3 localPos = reasonObject.transform.localPosition;
            localPos.y -= this.currentYOffset;
            localPos.y -= 24f;
            reasonObject.transform.localPosition = localPos;

            UILabel reasonLabel = reasonObject.GetComponent<UILabel>();
            reasonLabel.text = reason;
            reasonLabel.color = Color.yellow;
            mCurrentPageEntries.Add(reasonObject);
        }
    }

    private void AddTOCIcon(string iconName, Color color)
    {
        GameObject iconObject = mTOCIconManager.GetObject();
        AddYOffset(iconObject);

        UISprite iconSprite = iconObject.GetComponent<UISprite>();
        iconSprite.type = UISprite.Type.Filled;
        Util.SetNGUIIcon(iconSprite, iconName);
        iconSprite.color = color;

        mCurrentPageEntries.Add(iconObject);
    }

    /// <summary>
    /// The background is the only part of a TOC row that advances the layout. Its name encodes the
    /// row number and an optional type tag, for example TOCBackground_EligibleProject_4.
    /// </summary>
    private void AddTOCBackground(int index, string type)
    {
        GameObject bgObject = mTOCBackgroundManager.GetObject();
        AddYOffset(bgObject);

        if (string.IsNullOrEmpty(type))
        {
            bgObject.name = TOCBackgroundName + index;
        }
        else
        {
            bgObject.name = TOCBackgroundName + "_" + type + "_" + index;
        }

        UISprite bgSprite = bgObject.GetComponent<UISprite>();        
        float bumper = bgSprite.relativeSize.y * bgSprite.cachedTransform.localScale.y;
        BumpOffset(bumper);

        mCurrentPageEntries.Add(bgObject);
    }

    /// <summary>
    /// Named Link plus the link text so the whole cost row acts as a link.
    /// </summary>
    private void AddRecipeBackground(string link)
    {
        GameObject bgObject = mTOCBackgroundManager.GetObject();
        AddYOffset(bgObject);
        bgObject.name = Link + link;

        UISprite bgSprite = bgObject.GetComponent<UISprite>();
        float bumper = bgSprite.relativeSize.y * bgSprite.cachedTransform.localScale.y;
        BumpOffset(bumper);

        mCurrentPageEntries.Add(bgObject);
    }

    /// <summary>
    /// The shift is relative to the object's local y when obtained, moving it down by the running
    /// offset.
    /// </summary>
    private void AddYOffset(GameObject obj)
    {
        Vector3 pos = obj.transform.localPosition;
        pos.y -= currentYOffset;
        obj.transform.localPosition = pos;
    }

    /// <summary>
    /// Sets an absolute x, unlike the relative y shift.
    /// </summary>
    private void SetXOffset(GameObject obj, float xOffset)
    {
        Vector3 pos = obj.transform.localPosition;
        pos.x = xOffset;
        obj.transform.localPosition = pos;
    }

    /// <summary>
    /// Every advance also adds PARAGRAPH_SPACING, so consecutive elements are separated by at least
    /// 5 units.
    /// </summary>
    private void BumpOffset(float increase)
    {
        currentYOffset += increase;
        currentYOffset += PARAGRAPH_SPACING;
    }

    /// <summary>
    /// Running distance from the page top; it grows with each advance and is reset only by
    /// ClearCurrentPage.
    /// </summary>
    private float currentYOffset = 0.0f;

    /// <summary>
    /// Research gating applies only in survival, so DisplayRecipe treats every cost as known in
    /// other modes.
    /// </summary>
    public bool CheckResearch()
    {
        return WorldScript.meGameMode == eGameMode.eSurvival;
    }
}
