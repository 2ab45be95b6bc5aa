/*
 * Snaps a horizontally scrolling ScrollRect to whole screens and keeps a four-tab header and its
 * left and right arrows matched to the current screen. Start records the content position of each
 * screen, then jumps to the starting screen. A drag cancels any snapping. On release, the content
 * is eased toward the screen chosen by FindClosestFrom, and the current index and tabs are
 * updated. Update runs the easing and pulses whichever arrows are visible.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections.Generic;

public class HorizontalScrollSnap : MonoBehaviour, IDragHandler, IPointerUpHandler
{
    private ScrollRect scrollRect;

    /// <summary>
    /// Content local position for each screen, indexed by screen number and filled in Start.
    /// </summary>
    private List<Vector3> positions;

    private Vector3 lerpTarget;

    private bool isLerp;

    private Vector3 FindClosestFrom(Vector3 start, List<Vector3> positions)
    {
        // Keeps the current screen unless another screen lies closer to start than the spacing
        // between screens 0 and 1. If so, it picks the nearest such screen. With a spacing of 800
        // and a release 300 from screen 1 toward screen 2, screen 2 is 500 away, so it wins over
        // screen 1. A release with no movement leaves both neighbours exactly 800 away, so the
        // current screen is kept. At least two positions are needed.
        Vector3 closest = this.positions[currentScreen];
        float distance = Vector3.Distance(this.positions[1], this.positions[0]);

        for (int i = 0; i < this.positions.Count; i++)
        {
            if (currentScreen != i && Vector3.Distance(start, this.positions[i]) < distance)
            {
                distance = Vector3.Distance(start, this.positions[i]);
                closest = this.positions[i];
            }
        }

        return closest;
    }

    private void SetTabview(int screenNumber)
    {
        // Screen 0 hides the left arrow and screen 3 hides the right one. Any other number leaves
        // every tab unselected and both arrows hidden.
        Tab1Unselected.SetActive(true);
        Tab2Unselected.SetActive(true);
        Tab3Unselected.SetActive(true);
        Tab4Unselected.SetActive(true);
        Tab1Selected.SetActive(false);
        Tab2Selected.SetActive(false);
        Tab3Selected.SetActive(false);
        Tab4Selected.SetActive(false);

        TabLeft.SetActive(false);
        TabRight.SetActive(false);

        if (screenNumber == 0)
        {
            Tab1Unselected.SetActive(false);
            Tab1Selected.SetActive(true);

            TabRight.SetActive(true);
        }
        else if (screenNumber == 1)
        {
            Tab2Unselected.SetActive(false);
            Tab2Selected.SetActive(true);

            TabLeft.SetActive(true);
            TabRight.SetActive(true);
        }
        else if (screenNumber == 2)
        {
            Tab3Unselected.SetActive(false);
            Tab3Selected.SetActive(true);

            TabLeft.SetActive(true);
            TabRight.SetActive(true);
        }
        else if (screenNumber == 3)
        {
            Tab4Unselected.SetActive(false);
            Tab4Selected.SetActive(true);

            TabLeft.SetActive(true);
        }
    }

    public void OnDrag(PointerEventData eventData)
    {
        // Stops the easing so that it does not fight the drag.
        isLerp = false;
        isOnDrag = true;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        // Only runs after a drag, so a plain tap does nothing.
        if (scrollRect.horizontal && isOnDrag)
        {
            soundManager.PlayButtonSwipeSfx();
            isLerp = true;
            lerpTarget = FindClosestFrom(ScreensContainer.localPosition, positions);
            // IndexOf finds the target because it is one of the stored entries.
            currentScreen = positions.IndexOf(lerpTarget);
            SetTabview(currentScreen);
            isOnDrag = false;
        }
    }

    public int Screens = 1;
    public int StartingScreen = 1;

    public Transform ScreensContainer;

    public GameObject Tab1Unselected;
    public GameObject Tab1Selected;
    public GameObject Tab2Unselected;
    public GameObject Tab2Selected;
    public GameObject Tab3Unselected;
    public GameObject Tab3Selected;
    public GameObject Tab4Unselected;
    public GameObject Tab4Selected;

    public GameObject TabLeft;
    public GameObject TabRight;

    private bool isOnDrag;
    private int currentScreen;
    private SoundManager soundManager;
    private float arrowAnimationTimer = 0f;

    public void Start()
    {
        soundManager = GameObject.Find("SoundManager").GetComponent<SoundManager>();

        scrollRect = gameObject.GetComponent<ScrollRect>();
        // With inertia off, the content stops where it is released, and only the snap moves it
        // after that.
        scrollRect.inertia = false;

        isLerp = false;
        positions = new List<Vector3>();

        if (Screens > 0)
        {
            for (int i = 0; i < Screens; i++)
            {
                // Setting the normalized position moves the content, so the next line records
                // where screen i sits. For 4 screens this uses 0, 1/3, 2/3 and 1.
                scrollRect.horizontalNormalizedPosition = (float)i / (float)(Screens - 1);
                positions.Add(ScreensContainer.localPosition);
            }
        }

        scrollRect.horizontalNormalizedPosition = (float)StartingScreen / (float)(Screens - 1);

        currentScreen = StartingScreen;
        SetTabview(StartingScreen);
    }

    public void Update()
    {
        if (isLerp)
        {
            // Each frame closes a fraction 10 * deltaTime of the gap, about 17% at 60 fps. The
            // motion slows down and stops within 0.001.
            ScreensContainer.localPosition = Vector3.Lerp(ScreensContainer.localPosition, lerpTarget, 10.0f * Time.deltaTime);
            if (Vector3.Distance(ScreensContainer.localPosition, lerpTarget) < 0.001f)
            {
                isLerp = false;
            }
        }

        // Animate left side arrow
        if (TabLeft.activeSelf == true)
        {
            // The timer is shared, so it advances twice per frame when both arrows show. The scale
            // stays between 1 and 1.2.
            arrowAnimationTimer += Time.deltaTime * 5;
            float arrowSize = 1 + Mathf.Abs(Mathf.Sin(arrowAnimationTimer) / 5);
            TabLeft.transform.localScale = new Vector3(arrowSize, arrowSize, 1);
        }
        
        // Animate right side arrow
        if (TabRight.activeSelf == true)
        {
            arrowAnimationTimer += Time.deltaTime * 5;
            float arrowSize = 1 + Mathf.Abs(Mathf.Sin(arrowAnimationTimer) / 5);
            TabRight.transform.localScale = new Vector3(arrowSize, arrowSize, 1);
        }
    }
}
