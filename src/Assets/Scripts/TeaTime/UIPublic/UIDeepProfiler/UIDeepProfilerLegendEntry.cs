/*
 * Shows one row of the profiler legend: a colour swatch, a localised name and a cost text for one
 * DPEntry category. UIDeepProfilerInfos creates and positions these rows and feeds them costs
 * through RefreshTimeCostText. Rows share hover and highlight state through the hoverLegend and
 * highlightLegend fields of UIDeepProfilerInfos.
 */
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class UIDeepProfilerLegendEntry : MonoBehaviour {
    [SerializeField] public UIDeepProfilerTitleBanner titleBannerRef;
    [SerializeField] public UIDeepProfilerBarGraph barGraphRef;
    [SerializeField] public UIDeepProfilerInfos infosRef;
    [SerializeField] public RectTransform rectTrans;
    [SerializeField] public UIButton hoverBtn;
    [SerializeField] public Image bgImage;
    [SerializeField] public Image colorImage;
    [SerializeField] public Text nameText;
    [SerializeField] public Text timeCostText;
    [HideInInspector] public DPEntry type;
    [HideInInspector] public Color color;

    public StringBuilder sb;

    #region Methods
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(DPEntry _type, Color _color) {
        type = _type;
        color = _color;
        sb = new StringBuilder();
        RefreshNameText();
        RefreshColor();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Free() {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshNameText() {
        sb.Clear();
        // The name is a language key made of "Name." followed by the entry's ToString text, which
        // UILanguageText then resolves.
        sb.Append("Name.");
        sb.Append(type.ToString());
        nameText.GetComponent<UILanguageText>().SetText(sb.ToString());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshColor() {
        colorImage.color = color;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshTrans(int width, int row, int col) {
        // Uses the same grid as the Infos layout: columns width apart, and rows 22 px down with a
        // 6 px top offset.
        transform.localPosition = new Vector3(width * col, -row * 22 - 6, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshTimeCostText(float cost) {
        // Entry types below 12 take milliseconds and also show a share of the title banner's
        // threshold, so 4 ms against 16 ms shows 25%. Other types show values below 1 as a
        // percentage (0.25 gives "25.000%") and larger values as plain numbers.
        if ((int)type.entryType < 12) {
            if (cost == 0) {
                timeCostText.text = "0.0 ms (0.0%)";
            } else {
                timeCostText.text = $"{cost:F3} ms ({(cost * 100 / titleBannerRef.profilerThresholdMs)}%)";
            }
        } else {
            timeCostText.text = ((cost < 1) ? ($"{(cost * 100):F3}%") : ($"{cost:F3}"));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _Update() {
        if (rectTrans.GetMouseIn()) {
            DPEntry nextHoverLegend = type;
            // Hovering moves the highlight flag from the previous hover entry to this one, unless
            // this one is already highlighted.
            if (nextHoverLegend != infosRef.hoverLegend && !nextHoverLegend.highlight) {
                if (infosRef.hoverLegend != null) {
                    infosRef.hoverLegend.highlight = false;
                }
                nextHoverLegend.highlight = true;
            }
            infosRef.hoverLegend = type;
        } else {
            // Leaving an unhighlighted entry that is still the hover entry sets the Infos
            // time-cost mode back to -1.
            if (!type.highlight && infosRef.hoverLegend == type) {
                infosRef.timeCostsMode = -1;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHighlight(bool highlight) {
        infosRef.highlightLegend = highlight ? type : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHoverButtonClick(int data) {
    }
    #endregion
}
