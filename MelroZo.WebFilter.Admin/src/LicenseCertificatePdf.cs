/*
 * Renders a license status record as a one-page landscape A4 PDF certificate with QuestPDF. Save
 * creates the document and hands the page content to Compose. Compose draws a double-framed page
 * with a faint watermark beneath a column holding the header, title, info boxes, a date/usage bar
 * and a signature footer. InfoBox, Fmt and OrDash format single fields and show a dash when a
 * value is missing. LoadLogoBytes supplies the header logo, and when it returns nothing a text
 * badge is drawn instead.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using MelroZo.WebFilter.Contracts;

namespace MelroZo.WebFilter.Admin;

public static class LicenseCertificatePdf
{
    private const string Navy = "#1A2744";
    private const string Teal = "#0A4D5C";
    private const string Gold = "#E8B923";
    private const string Blue = "#1E7FE0";
    private const string Label = "#8A93A3";
    private const string Body = "#1A1A1A";
    private const string Border = "#D0D5DD";
    private const string Muted = "#6B7280";
    private const string Product = "MelroZo Web Filtre Yazılımı";
    private const string Watermark = "MelroZo";

    /// <summary>
    /// Runs once before the first use of the class, so the QuestPDF license type is set before Save
    /// builds any document.
    /// </summary>
    static LicenseCertificatePdf() =>
        QuestPDF.Settings.License = LicenseType.Community;

    /// <summary>
    /// Writes the finished PDF to path. Compose reads the properties of s directly, so s must not
    /// be null.
    /// </summary>
    public static void Save(LicenseStatusDto s, string path)
    {
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(14);
                page.DefaultTextStyle(x => x.FontFamily("Segoe UI").FontColor(Body));
                // All layout is done in Compose. The page itself only sets size, a 14-point margin
                // and the default font and colour.
                page.Content().Element(c => Compose(c, s));
            });
        }).GeneratePdf(path);
    }

    private static void Compose(IContainer container, LicenseStatusDto s)
    {
        // A blank or whitespace certificate number is replaced by a fixed placeholder, so the
        // header never shows an empty number.
        var certNo = string.IsNullOrWhiteSpace(s.CertificateNo) ? "VIP-WF-000000" : s.CertificateNo;
        // The issue date falls back to the start date and then to the current time, so it always
        // shows a date. Start and end may still show a dash through Fmt.
        var issue = Fmt(s.IssueDate ?? s.StartDate ?? DateTime.Now);
        var start = Fmt(s.StartDate);
        var end = Fmt(s.EndDate);
        // A missing or whitespace usage text is shown as "Limitsiz".
        var usage = string.IsNullOrWhiteSpace(s.UsageText) ? "Limitsiz" : s.UsageText;

        // Two nested frames: an outer 2-point navy border, a 5-point gap, then an inner 1.5-point
        // gold border with 12 points of padding before the white content area.
        container
            .Border(2, Unit.Point).BorderColor(Navy)
            .Padding(5)
            .Border(1.5f, Unit.Point).BorderColor(Gold)
            .Padding(12)
            .Background(Colors.White)
            .Layers(layers =>
            {
                // Declared before the primary layer, so the pale watermark is drawn underneath the
                // certificate content.
                layers.Layer()
                    .AlignCenter()
                    .AlignMiddle()
                    .Text(Watermark)
                    .FontSize(72)
                    .FontColor("#F0F1F3")
                    .Bold();

                // The primary layer's content sets the size of the layered area, and the watermark
                // is centred within it.
                layers.PrimaryLayer().Column(col =>
                {
                    col.Spacing(0);

                    col.Item().Row(header =>
                    {
                        var logoBytes = LoadLogoBytes();
                        // The pattern rejects both a null result and an empty array, and in either
                        // case the navy "VIP" badge is drawn in the same 40-point square.
                        if (logoBytes is { Length: > 0 })
                        {
                            header.ConstantItem(40)
                                .Height(40)
                                .Image(logoBytes)
                                .FitArea();
                        }
                        else
                        {
                            header.ConstantItem(40).Height(40)
                                .Background(Navy)
                                .AlignCenter()
                                .AlignMiddle()
                                .Text("VIP")
                                .FontSize(11)
                                .Bold()
                                .FontColor(Gold);
                        }

                        // This empty relative item takes the leftover width and pushes the
                        // 210-point metadata column to the right edge.
                        header.RelativeItem();

                        header.ConstantItem(210).AlignRight().Column(meta =>
                        {
                            meta.Item().AlignRight().Text(t =>
                            {
                                t.Span("SERTİFİKA NO: ").FontSize(8).FontColor(Label);
                                t.Span(certNo).FontSize(9).Bold().FontColor(Body);
                            });

                            meta.Item().AlignRight().PaddingTop(2).Text(t =>
                            {
                                t.Span("DÜZENLEME TARİHİ: ").FontSize(8).FontColor(Label);
                                t.Span(issue).FontSize(9).Bold().FontColor(Body);
                            });
                        });
                    });

                    col.Item().PaddingTop(4).AlignCenter().Text("LİSANS SERTİFİKASI")
                        .FontSize(22).Bold().FontColor(Navy);

                    col.Item().PaddingTop(2).AlignCenter().Text(Product)
                        .FontSize(12).Bold().FontColor(Blue);

                    // The spans inherit the smaller muted default style, and only the product name
                    // is overridden to bold body colour inside the sentence.
                    col.Item().PaddingTop(4).PaddingHorizontal(28).AlignCenter().Text(t =>
                    {
                        t.DefaultTextStyle(x => x.FontSize(8.5f).FontColor(Muted));
                        t.Span("Bu belge, aşağıda bilgileri yer alan işletmenin ");
                        t.Span(Product).Bold().FontColor(Body);
                        t.Span(" için lisans kullanım hakkını aldığını gösterir.");
                    });

                    col.Item().PaddingTop(8).Row(r =>
                    {
                        // Two equal-width boxes separated by a fixed 8-point gap. The same pattern
                        // is used for the mail and phone row.
                        r.RelativeItem().Element(c => InfoBox(c, "KAFE ADI", OrDash(s.CafeName)));
                        r.ConstantItem(8);
                        r.RelativeItem().Element(c => InfoBox(c, "KAFE SAHİBİ", OrDash(s.CafeOwner)));
                    });

                    col.Item().PaddingTop(6).Element(c => InfoBox(c, "KAFE ADRESİ", OrDash(s.CafeAddress)));

                    col.Item().PaddingTop(6).Row(r =>
                    {
                        r.RelativeItem().Element(c => InfoBox(c, "MAIL", OrDash(s.Email)));
                        r.ConstantItem(8);
                        r.RelativeItem().Element(c => InfoBox(c, "TELEFON", OrDash(s.Phone)));
                    });

                    // The teal bar splits its width into three equal columns for start date, end
                    // date and usage. Each column has a light caption above a bold white value.
                    col.Item().PaddingTop(8)
                        .Background(Teal)
                        .PaddingVertical(10)
                        .PaddingHorizontal(6)
                        .Row(bar =>
                        {
                            bar.RelativeItem().AlignCenter().Column(c =>
                            {
                                c.Item().AlignCenter().Text("Lisans Başlangıç").FontSize(8).FontColor("#B8D4DC");
                                c.Item().PaddingTop(2).AlignCenter().Text(start).FontSize(12).Bold().FontColor(Colors.White);
                            });
                            bar.RelativeItem().AlignCenter().Column(c =>
                            {
                                c.Item().AlignCenter().Text("Lisans Bitiş").FontSize(8).FontColor("#B8D4DC");
                                c.Item().PaddingTop(2).AlignCenter().Text(end).FontSize(12).Bold().FontColor(Colors.White);
                            });
                            bar.RelativeItem().AlignCenter().Column(c =>
                            {
                                c.Item().AlignCenter().Text("Kullanım").FontSize(8).FontColor("#B8D4DC");
                                c.Item().PaddingTop(2).AlignCenter().Text(usage).FontSize(12).Bold().FontColor(Colors.White);
                            });
                        });

                    col.Item().PaddingTop(10).Row(foot =>
                    {
                        // A 72-point gold square. The embedded newlines split the label into three
                        // lines, and the text-level AlignCenter centres each line within the
                        // square.
                        foot.ConstantItem(72).Height(72)
                            .Background(Gold)
                            .AlignCenter()
                            .AlignMiddle()
                            .Padding(6)
                            .Text("ONAYLI\nLİSANS\nBELGESİ")
                            .FontSize(9)
                            .Bold()
                            .FontColor(Navy)
                            .AlignCenter()
                            .LineHeight(1.1f);

                        foot.RelativeItem().AlignBottom().AlignCenter()
                            .PaddingBottom(4)
                            .Text("Bu sertifika MelroZo Web Filtre Yazılımı lisans kaydı için oluşturulmuştur.")
                            .FontSize(7.5f).FontColor(Muted);

                        // The signature area is an empty 18-point box whose bottom border forms
                        // the line to sign on, with a caption beneath it.
                        foot.ConstantItem(180).AlignBottom().PaddingBottom(2).Column(sig =>
                        {
                            sig.Item()
                                .BorderBottom(1.2f).BorderColor(Colors.Black)
                                .Height(18);
                            sig.Item().PaddingTop(4).AlignCenter()
                                .Text("Yetkili İmza / Kaşe").FontSize(8).FontColor(Muted);
                        });
                    });
                });
            });
    }

    /// <summary>
    /// Draws one bordered field with a small bold grey label above a larger bold value. Callers
    /// pass values through OrDash first.
    /// </summary>
    private static void InfoBox(IContainer c, string label, string value)
    {
        c.Border(1).BorderColor(Border)
            .Background(Colors.White)
            .PaddingVertical(6)
            .PaddingHorizontal(9)
            .Column(col =>
            {
                col.Item().Text(label).FontSize(7.5f).Bold().FontColor(Label);
                col.Item().PaddingTop(2).Text(value).FontSize(11).Bold().FontColor(Body);
            });
    }

    /// <summary>
    /// Null gives a dash. Otherwise the value is converted to local time and formatted as two-digit
    /// day, two-digit month and four-digit year joined by dots, using the tr-TR culture.
    /// </summary>
    private static string Fmt(DateTime? d) =>
        d is null ? "—" : d.Value.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("tr-TR"));

    /// <summary>
    /// Surrounding whitespace is trimmed, so an input of "  Kafe  " is shown as "Kafe".
    /// </summary>
    private static string OrDash(string? v) => string.IsNullOrWhiteSpace(v) ? "—" : v.Trim();

    /// <summary>
    /// Returns the logo as a byte array or null. It first tries the logo packed into the WPF
    /// application, then a loose file next to the executable.
    /// </summary>
    private static byte[]? LoadLogoBytes()
    {
        try
        {
            var info = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/logo.png", UriKind.Absolute));
            // A lookup that returns no resource or no stream gives null without trying the file
            // fallback. Only an exception leads to the file path.
            if (info?.Stream is not { } stream)
                return null;

            // The whole stream is copied into memory so the image can be handed to QuestPDF as
            // bytes.
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }
        catch
        {
            try
            {
                // Builds the path Assets/logo.png under the application's base directory, and
                // returns null when that file is absent.
                var path = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png");
                return File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
            catch
            {
                // Any read failure also yields null, so Compose draws the text badge and PDF
                // creation continues.
                return null;
            }
        }
    }
}
