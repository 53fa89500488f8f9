/*
 * Turns one day's appointment list into a preparation-sheet PDF and writes it to disk. `Export`
 * builds a shared report context once, then passes the local `Compose` function to QuestPDF, which
 * reads the request, context and palette through its closure. When there are no appointments,
 * `Compose` emits a single notice page; otherwise it emits one page per appointment in time order.
 * `BizPdf.Save` then writes the document and returns the path, byte size and page count, which
 * `Export` copies into the result and its summary message.
 */
using RenreTix.Application.Operations;

namespace RenreTix.Pdf;

/// <summary>QuestPDF で生成する鑑定準備シート。予約ごとに1枚。</summary>
public sealed class BramerelPrepSheetPdfExporter : IPrepSheetPdfExporter
{
    /// <summary>
    /// The output directory is checked before any context or document work, so a rejected request
    /// writes nothing.
    /// </summary>
    public PrepSheetPdfResult Export(PrepSheetPdfRequest request)
    {
        // Whitespace-only paths are rejected too, not just null or empty ones.
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        // The context and its palette are built once and reused by every page, so all sheets share
        // one theme and the trial setting.
        FortuneKit.Pdf.PdfReportContext ctx = BramerelToolPdf.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);
        FortuneKit.Pdf.PdfPalette p = ctx.Palette;

        // Nothing is drawn when this function is declared; QuestPDF calls it while generating the
        // document inside the save step below.
        void Compose(QuestPDF.Infrastructure.IDocumentContainer container)
        {
            // An empty list still yields exactly one page, so the file is never blank; the return
            // skips the per-appointment loop.
            if (request.Appointments.Count == 0)
            {
                container.Page(page =>
                {
                    FortuneKit.Pdf.PdfReportComponents.ConfigurePage(page, ctx);
                    page.Content().Column(column =>
                    {
                        FortuneKit.Pdf.PdfReportComponents.AddHeading(
                            column,
                            ctx,
                            "鑑定準備シート",
                            $"{request.TargetDate:yyyy年M月d日}（{BramerelToolLabels.Weekday(request.TargetDate)}）");
                        BizPdf.Note(
                            column,
                            p,
                            "この日の予約はありません。予約・売上画面で予約を登録すると、鑑定の前に前回の卦の要点と顧客の情報をまとめた準備シートを作成できます。",
                            20);
                    });
                    FortuneKit.Pdf.PdfReportComponents.AddFooter(page, ctx);
                });
                return;
            }

            // Sorting happens here rather than in the request, so pages always run in time order;
            // for example, bookings at 14:00 and 10:00 give the 10:00 page first, and ties keep
            // their input order.
            foreach (PrepSheetAppointmentInput appointment in request.Appointments.OrderBy(x => x.ScheduledAt))
            {
                container.Page(page =>
                {
                    FortuneKit.Pdf.PdfReportComponents.ConfigurePage(page, ctx);
                    page.Content().Column(column =>
                    {
                        // The subtitle converts `ScheduledAt` to the machine's local time, while
                        // the day header and file name use `TargetDate` as given.
                        FortuneKit.Pdf.PdfReportComponents.AddHeading(
                            column,
                            ctx,
                            $"{appointment.CustomerName} 様　鑑定準備シート",
                            $"{appointment.ScheduledAt.LocalDateTime:yyyy年M月d日 H:mm}　{appointment.Theme}　{appointment.Status}");

                        // Optional sections such as the memo and the day's calendar line are left
                        // out entirely when their text is blank, instead of showing an empty
                        // label.
                        if (!string.IsNullOrWhiteSpace(appointment.Memo))
                        {
                            column.Item().PaddingTop(8).Text("予約メモ　" + appointment.Memo).FontSize(9.6f).LineHeight(1.5f);
                        }

                        if (!string.IsNullOrWhiteSpace(appointment.CalendarLine))
                        {
                            column.Item().PaddingTop(12).Text("予約日の暦").FontSize(11).SemiBold().FontColor(p.Navy);
                            column.Item().PaddingTop(3).Text(appointment.CalendarLine).FontSize(9.6f).LineHeight(1.5f);
                        }

                        // This heading always appears, followed either by the snapshot lines or by
                        // the first-reading fallback text.
                        column.Item().PaddingTop(12).Text("前回の立卦（ライブ鑑定コックピットの要約）").FontSize(11).SemiBold().FontColor(p.Navy);
                        BramerelCockpitSnapshot? cockpit = appointment.Snapshot;
                        if (cockpit is not null)
                        {
                            column.Item().PaddingTop(4).Text(cockpit.SubjectLine).FontSize(10).SemiBold();
                            column.Item().PaddingTop(3).Text(cockpit.HexagramLine).FontSize(9.4f);
                            column.Item().PaddingTop(2).Text(cockpit.YongLine).FontSize(9.4f);
                            column.Item().PaddingTop(2).Text(cockpit.StrengthLine).FontSize(9.2f).FontColor(p.SubInk);
                            column.Item().PaddingTop(2).Text(cockpit.CalendarLine).FontSize(9f).FontColor(p.SubInk);
                            // The timing table is drawn only when there is at least one candidate,
                            // so a snapshot without candidates shows its summary lines alone.
                            if (cockpit.NearTiming.Count > 0)
                            {
                                column.Item().PaddingTop(6).Table(table =>
                                {
                                    table.ColumnsDefinition(cols =>
                                    {
                                        // The date column is fixed at 150 points and the reason
                                        // column takes the remaining width.
                                        cols.ConstantColumn(150);
                                        cols.RelativeColumn();
                                    });
                                    table.Header(h =>
                                    {
                                        BramerelToolPdf.Header(h.Cell(), p, "近い応期候補", false, 8.6f);
                                        BramerelToolPdf.Header(h.Cell(), p, "種別（根拠爻）", false, 8.6f);
                                    });
                                    for (int i = 0; i < cockpit.NearTiming.Count; i += 1)
                                    {
                                        // Rows are striped by index: i = 0 is white, i = 1 uses
                                        // `Washi`, i = 2 is white again, so every second row is
                                        // shaded.
                                        string bg = i % 2 == 1 ? p.Washi : "#FFFFFF";
                                        BramerelToolPdf.Body(table.Cell(), p, bg, cockpit.NearTiming[i].DateLabel, 8.6f, bold: false, pad: 3);
                                        BramerelToolPdf.Body(table.Cell(), p, bg, cockpit.NearTiming[i].Text, 8.6f, bold: false, pad: 3);
                                    }
                                });
                            }
                        }
                        else
                        {
                            column.Item().PaddingTop(4).Text("この方の立卦の記録がありません（初回の鑑定、または顧客に未突合）。初回の鑑定として、下のメモ欄をお使いください。")
                                .FontSize(9.6f).FontColor(p.SubInk).LineHeight(1.5f);
                        }

                        column.Item().PaddingTop(12).Text("顧客の情報").FontSize(11).SemiBold().FontColor(p.Navy);
                        // The unmatched reason takes priority, so history is shown only for
                        // matched customers; any non-null reason is printed in `Enji`.
                        if (appointment.UnmatchedReason is not null)
                        {
                            column.Item().PaddingTop(4).Text(appointment.UnmatchedReason).FontSize(9.4f).FontColor(p.Enji).LineHeight(1.5f);
                        }
                        else if (appointment.LastReadingSummary is null && appointment.LastCockpitNoteSummary is null && appointment.RecentChanges.Count == 0)
                        {
                            // This line is reached only when the customer is matched but has no
                            // last reading, no note and no upcoming changes.
                            column.Item().PaddingTop(4).Text("顧客DBに該当する登録がありません（または前回の鑑定履歴・メモがありません）。")
                                .FontSize(9.4f).FontColor(p.SubInk).LineHeight(1.5f);
                        }
                        else
                        {
                            // The `??` fallbacks keep both lines present when only one of the
                            // summaries, or only the change list, is available.
                            column.Item().PaddingTop(4).Text("前回の鑑定　" + (appointment.LastReadingSummary ?? "履歴なし")).FontSize(9.6f);
                            column.Item().PaddingTop(3).Text("前回の鑑定メモ　" + (appointment.LastCockpitNoteSummary ?? "なし")).FontSize(9.4f).LineHeight(1.5f);
                            column.Item().PaddingTop(8).Text("直近の転機").FontSize(10).SemiBold().FontColor(p.Navy);
                            // This empty-list notice can appear only when a summary or note
                            // exists, because the all-empty case was handled above.
                            if (appointment.RecentChanges.Count == 0)
                            {
                                column.Item().PaddingTop(2).Text("今後3か月に拾える転機はありません。").FontSize(9.4f).FontColor(p.SubInk);
                            }

                            foreach (BramerelFollowUpEvent ev in appointment.RecentChanges)
                            {
                                column.Item().PaddingTop(2).Text($"・{ev.Date:M月d日}　{ev.Title}").FontSize(9.2f).LineHeight(1.4f);
                            }
                        }

                        column.Item().PaddingTop(12).Text("当日のメモ").FontSize(11).SemiBold().FontColor(p.Navy);
                        // A fixed 100-point bordered box with no content gives room for
                        // handwritten notes on the day.
                        column.Item().PaddingTop(4).Height(100).Border(1).BorderColor(p.Line);
                    });
                    FortuneKit.Pdf.PdfReportComponents.AddFooter(page, ctx);
                });
            }
        }

        // `Save` returns the page count QuestPDF actually produced: one for an empty day,
        // otherwise one per appointment.
        var document = QuestPDF.Fluent.Document.Create(Compose);
        (string path, long size, int pages) = BizPdf.Save(
            document,
            request.OutputDirectory,
            $"鑑定準備シート_{request.TargetDate:yyyyMMdd}_{BizPdf.Stamp}.pdf");

        // The timestamp is taken after saving, and the message reports the input appointment count
        // together with the page count, which is 1 for an empty day.
        return new PrepSheetPdfResult(
            path,
            size,
            pages,
            DateTimeOffset.Now,
            $"鑑定準備シートPDF（{request.TargetDate:yyyy/M/d}・予約{request.Appointments.Count}件・{pages}頁）を作成しました。");
    }
}
