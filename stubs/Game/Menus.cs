// Stand-in for the host game's menus (global namespace): MenuManager (the page shown, the pages
// opened on top of it, whether a text field takes the keys), MenuPage (a page and its opening
// state), MenuPageIndex and MenuCursor (the menu's own mouse cursor mesh).
using System.Collections.Generic;
using UnityEngine;

public enum MenuPageIndex { MainMenu, Lobby, Escape, Settings }

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;

    // Set while the player types in a menu text field.
    public bool textInputActive;
    MenuPage currentMenuPage;
    MenuPageIndex currentMenuPageIndex;
    List<MenuPage> addedPagesOnTop = new();

    void Awake() => instance = this;

    // Shows the page, as the main page or on top of the current one.
    public void PageOpen(MenuPage page, bool addedPageOnTop = false)
    {
        page.gameObject.SetActive(true);
        page.PageStateSet(MenuPage.PageState.Opening);
        if (addedPageOnTop)
        {
            addedPagesOnTop.Add(page);
            return;
        }
        if (currentMenuPage && currentMenuPage != page) PageClose(currentMenuPage);
        currentMenuPage = page;
        currentMenuPageIndex = page.menuPageIndex;
    }

    public void PageClose(MenuPage page)
    {
        page.PageStateSet(MenuPage.PageState.Closing);
        addedPagesOnTop.Remove(page);
    }
}

public class MenuPage : MonoBehaviour
{
    public enum PageState { Opening, Active, Activating, Closing, Inactive }

    public MenuPageIndex menuPageIndex;
    PageState currentPageState = PageState.Inactive;

    internal void PageStateSet(PageState state) => currentPageState = state;

    // An opening page is active on the next frame; a closing one is hidden.
    void Update()
    {
        if (currentPageState == PageState.Opening) currentPageState = PageState.Active;
        else if (currentPageState == PageState.Closing)
        {
            currentPageState = PageState.Inactive;
            gameObject.SetActive(false);
        }
    }
}

public class MenuCursor : MonoBehaviour
{
    public static MenuCursor instance;

    // The object whose renderers draw the cursor: this one.
    GameObject mesh;

    void Awake()
    {
        instance = this;
        mesh = gameObject;
    }
}
