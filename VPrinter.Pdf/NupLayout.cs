/*
 * Works out where n source pages go on one printed sheet. Compute turns the paper, orientation,
 * margins, gutter and binding into point insets, then tries every column count that divides n on
 * each candidate sheet orientation. It keeps the grid whose slots let a page scale largest. Its
 * Cells are whole grid slots in reading order from the top-left, and Fit then places a page inside
 * one slot, centered and with its aspect ratio kept.
 */
using System;
using System.Collections.Generic;
using VPrinter.Core;

namespace VPrinter.Pdf;

/// <summary>
/// N-up 配置の計算結果（テスト可能な純粋数値）。
/// </summary>
/// <param name="SheetWidth">用紙の幅（ポイント）。</param>
/// <param name="SheetHeight">用紙の高さ（ポイント）。</param>
/// <param name="Columns">1 シートあたりの列数。</param>
/// <param name="Rows">1 シートあたりの行数。</param>
/// <param name="Cells">1 シートの枠配置（左上原点、読み順）。</param>
public sealed record NupLayout(double SheetWidth, double SheetHeight,
    int Columns, int Rows, IReadOnlyList<Cell> Cells)
{
    /// <summary>1mm あたりのポイント数。</summary>
    public const double PointsPerMm = 2.834645669291339;

    /// <summary>
    /// 規格用紙のサイズをポイントで返す（縦向き）。
    /// </summary>
    public static (double Width, double Height) PaperPoints(PaperSize paper) => paper switch
    {
        PaperSize.A4 => (595.28, 841.89),
        PaperSize.A3 => (841.89, 1190.55),
        PaperSize.B5 => (515.91, 728.5),
        PaperSize.Letter => (612, 792),
        PaperSize.Legal => (612, 1008),
        _ => throw new ArgumentOutOfRangeException(nameof(paper)),
    };

    /// <summary>
    /// 用紙・向き・列数・余白・とじしろから、利用可能域を格子で分け、
    /// <paramref name="pageWidth"/>×<paramref name="pageHeight"/>（ポイント）の
    /// 原ページを <i>n</i> = <see cref="NupSettings.PagesPerSheet"/> 個詰める配置を計算する。
    /// 列数 i（i ∣ n）と行数 n/i をすべて試し、各格子に原ページを縦横比を保ったまま
    /// 拡大・縮小して収めたときの最大倍率（＝スロットあたりの可利用率）が最大の
    /// 列数を採用する。向きの候補は Auto なら縦・横のより大きい方を採用する。
    /// </summary>
    public static NupLayout Compute(NupSettings settings, double pageWidth, double pageHeight)
    {
        int n = settings.PagesPerSheet;
        if (n < 1) throw new ArgumentOutOfRangeException(nameof(settings), "PagesPerSheet は 1 以上");
        if (pageWidth <= 0 || pageHeight <= 0) throw new ArgumentOutOfRangeException(nameof(pageWidth), "ページサイズが不正");

        var (w, h) = PaperPoints(settings.Paper);
        (double W, double H)[] sheets = settings.Orientation switch
        {
            SheetOrientation.Portrait => [(w, h)],
            SheetOrientation.Landscape => [(h, w)],
            _ => [(w, h), (h, w)],
        };

        double margin = settings.EffectiveMarginMm * PointsPerMm;
        double gutter = settings.GutterMm * PointsPerMm;
        // A null Binding adds no extra inset, and a negative BindingMm is clamped to zero.
        double binding = settings.Binding is not null ? Math.Max(0, settings.BindingMm) * PointsPerMm : 0;
        var (left, top, right, bottom) = settings.Binding switch
        {
            BindingEdge.Left => (margin + binding, margin, margin, margin),
            BindingEdge.Top => (margin, margin + binding, margin, margin),
            BindingEdge.Right => (margin, margin, margin + binding, margin),
            BindingEdge.Bottom => (margin, margin, margin, margin + binding),
            _ => (margin, margin, margin, margin),
        };

        // Sheets are tried in array order, so the portrait sheet comes first when both
        // orientations are candidates.
        NupLayout? best = null;
        double bestScale = double.NegativeInfinity;
        foreach (var (sw, sh) in sheets)
        {
            for (int c = 1; c <= n; c++)
            {
                if (n % c != 0) continue;
                int r = n / c;
                // Slot width is what remains after both side insets and the c−1 gutters, split
                // evenly; for example, width 595.28 with 28.35 insets and one 5.67 gutter gives
                // (595.28−56.70−5.67)/2 ≈ 266.46 per column.
                double cellW = (sw - left - right - (c - 1) * gutter) / c;
                double cellH = (sh - top - bottom - (r - 1) * gutter) / r;
                // Grids that the margins, binding or gutters squeeze to nothing are skipped.
                if (cellW <= 0 || cellH <= 0) continue;

                // The smaller axis ratio limits the page, so this is the largest uniform scale
                // that still fits the slot.
                double scale = Math.Min(cellW / pageWidth, cellH / pageHeight);
                // The tolerance means a later candidate must be strictly better; on near ties the
                // earlier one, with fewer columns or the portrait sheet, is kept.
                if (scale > bestScale + 1e-9)
                {
                    bestScale = scale;
                    var cells = new Cell[n];
                    for (int i = 0; i < n; i++)
                    {
                        // Index i fills left to right, then top to bottom: with c=2, index 3 sits
                        // at column 1, row 1.
                        int col = i % c;
                        int rowFromTop = i / c;
                        double x = left + col * (cellW + gutter);
                        double y = top + rowFromTop * (cellH + gutter);
                        cells[i] = new Cell(x, y, cellW, cellH);
                    }
                    best = new NupLayout(sw, sh, c, r, cells);
                }
            }
        }

        // Null here means every candidate grid had a non-positive slot size.
        return best ?? throw new InvalidOperationException("余白が大きすぎてページを配置できません。");
    }

    /// <summary>
    /// <paramref name="cell"/> の枠内に <paramref name="pageWidth"/>×<paramref name="pageHeight"/>
    /// のページが縦横比を保ったまま最大に収まる枠（元の枠と中心を共有）を返す。
    /// </summary>
    public static Cell Fit(Cell cell, double pageWidth, double pageHeight)
    {
        // For example, a 200×200 slot and a 100×50 page give scale min(2, 4) = 2, so the frame is
        // 200×100 and sits 50 down to stay centered.
        double scale = Math.Min(cell.Width / pageWidth, cell.Height / pageHeight);
        double fw = pageWidth * scale;
        double fh = pageHeight * scale;
        return new Cell(cell.X + (cell.Width - fw) / 2, cell.Y + (cell.Height - fh) / 2, fw, fh);
    }
}
