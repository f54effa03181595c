/*
 * Builds the catalog side of the main window: game cards, empty-catalog placeholders, the add/edit
 * game dialog, the cart dialog and the settings page, plus the actions behind their buttons. Every
 * action that changes state follows the same order: change `data` or `MyCart`, call Save, then
 * Render or Rebuild so the screen is redrawn from the changed state. Save throws instead of
 * writing when the data file could not be read at startup, and it rethrows write failures after
 * alerting, so the steps after it in a handler are skipped. Catalog-changing actions first check
 * `user.CanManageCatalog`. Cover and banner images are copied into Data/Media under fresh names
 * and stored as relative paths.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ObvoRia
{
    public partial class MainWindow : Window
    {
        /// <summary>การ์ดเกมหนึ่งใบ (แยกเป็นฟังก์ชันเพื่อระดม capture ต่อการเรียกตามหลักภาษา C#)</summary>
        FrameworkElement Card(Game g)
        {
            // The outer stack holds the fixed-height cover area and the text body, and it is
            // wrapped in a rounded Border at the end.
            StackPanel box = new StackPanel();
            // ภาพปก (หายไป/ไม่มีไฟล์ → เวกเตอร์ game ตามหลัก Icon-system)
            ImageSource cover = LoadImage(g.Cover);
            // When LoadImage gives no image, this 190-high area shows a game glyph and a caption
            // instead, so cards with and without covers keep the same height.
            Grid top = new Grid { Height = 190, Background = B("#2a2928") };
            if (cover != null) top.Children.Add(new Image { Source = cover, Stretch = Stretch.UniformToFill });
            else
            {
                StackPanel ph = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                FrameworkElement gic = Glyph("game", B("#716252"), 46);
                gic.Margin = new Thickness(0, 0, 0, 10);
                gic.HorizontalAlignment = HorizontalAlignment.Center;
                ph.Children.Add(gic);
                ph.Children.Add(T("ยังไม่มีภาพปก", 13, Muted));
                top.Children.Add(ph);
            }
            // The click reads the favourite state at click time rather than using the glyph chosen
            // at build time, then saves and re-renders so the card is rebuilt with the new heart.
            Button fav = Btn(data.IsFavorite(g, Key) ? "♥" : "♡", delegate { data.SetFavorite(g, Key, !data.IsFavorite(g, Key)); Save(); Render(); });
            fav.ToolTip = "รายการโปรด"; fav.Padding = new Thickness(8, 3, 8, 3);
            fav.HorizontalAlignment = HorizontalAlignment.Right; fav.VerticalAlignment = VerticalAlignment.Top; fav.Margin = new Thickness(8);
            top.Children.Add(fav);
            box.Children.Add(top);

            StackPanel body = new StackPanel { Margin = new Thickness(12) };
            box.Children.Add(body);
            TextBlock title = T(g.Title, 21, null, true);
            // A fixed title height with ellipsis trimming keeps long titles from changing the
            // card's height.
            title.Height = 52; title.TextTrimming = TextTrimming.CharacterEllipsis;
            body.Children.Add(title);
            // A null category falls back to the default label, so every card shows a tag.
            Border fromStore = Box(T(g.Category ?? "ทั่วไป", 12, Muted), B("#343434"), 7);
            fromStore.Padding = new Thickness(9, 4, 9, 4);
            fromStore.HorizontalAlignment = HorizontalAlignment.Left;
            fromStore.BorderThickness = new Thickness(0);
            body.Children.Add(fromStore);
            Border spacer = new Border { Height = 14 }; body.Children.Add(spacer);
            // The star column stretches the main action button, and the auto column is taken only
            // by the edit button when it is added.
            Grid footer = new Grid(); footer.ColumnDefinitions.Add(new ColumnDefinition()); footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Button mainAction = GameAction(g);
            mainAction.Padding = new Thickness(8, 9, 8, 9);
            footer.Children.Add(mainAction);
            // The edit button appears only for catalog managers, and EditGame repeats the same
            // permission check.
            if (user.CanManageCatalog) { Button edit = IconBtn("edit", delegate { EditGame(g); }, "แก้ไขข้อมูลเกม"); Grid.SetColumn(edit, 1); footer.Children.Add(edit); }
            body.Children.Add(footer);

            // The 90-degree gradient runs top to bottom. MouseLeave builds a new gradient because
            // MouseEnter replaced the background with a solid brush.
            Border card = Box(box, new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#292929"), (Color)ColorConverter.ConvertFromString("#191919"), 90), 12);
            card.Margin = new Thickness(0, 0, 14, 16); card.ClipToBounds = true;
            card.MouseEnter += delegate { card.Background = B("#2c2b2a"); }; card.MouseLeave += delegate { card.Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#292929"), (Color)ColorConverter.ConvertFromString("#191919"), 90); };
            return card;
        }

        /// <summary>
        /// Shows four placeholder tiles and a note when the catalog is empty.
        /// </summary>
        void EmptyCatalog()
        {
            // โมคอัปบล็อกภาพ: พื้นที่ภาพปกว่างๆ + ไอคอนเวกเตอร์ (หลัก Icon-system)
            UniformGrid placeholders = new UniformGrid { Columns = 4 };
            for (int i = 0; i < 4; i++)
            {
                StackPanel ph = new StackPanel { Margin = new Thickness(18), VerticalAlignment = VerticalAlignment.Center };
                FrameworkElement gic = Glyph("game", B("#64513e"), 42);
                gic.Margin = new Thickness(0, 0, 0, 18);
                gic.HorizontalAlignment = HorizontalAlignment.Center;
                ph.Children.Add(gic);
                TextBlock tx = T("พื้นที่ภาพเกมของร้าน", 14, Muted);
                tx.TextAlignment = TextAlignment.Center; ph.Children.Add(tx);
                // Only the last tile (i == 3) drops its right margin, so tiles 0 to 2 keep a 14
                // gap and the row ends flush with the content edge.
                Border pb = Box(ph, null, 12); pb.Height = 200; pb.Margin = new Thickness(0, 0, i == 3 ? 0 : 14, 16);
                placeholders.Children.Add(pb);
            }
            content.Children.Add(placeholders);
            Grid note = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            TextBlock tb = T(user.CanManageCatalog ? "ยังไม่มีรายการเกม • เพิ่มเกมของร้านเพื่อเริ่มใช้งาน" : "ยังไม่มีรายการเกมในร้าน", 14, Muted);
            // The 200 right margin keeps the note text from running under the import button, which
            // shares this grid cell on the right.
            tb.VerticalAlignment = VerticalAlignment.Center; tb.Margin = new Thickness(0, 0, 200, 0); note.Children.Add(tb);
            if (user.CanManageCatalog)
            {
                Button imp = Btn("นำเข้ารายการเกม", delegate { ImportCatalog(); }, false, "folder");
                imp.HorizontalAlignment = HorizontalAlignment.Right; note.Children.Add(imp);
            }
            content.Children.Add(note);
        }

        /// <summary>
        /// The action button is added only when `cb` is non-null, and `action` is only used as its
        /// label.
        /// </summary>
        void Empty(string title, string description, string action, Action cb)
        {
            StackPanel p = new StackPanel { Margin = new Thickness(28, 20, 28, 28), HorizontalAlignment = HorizontalAlignment.Center };
            TextBlock tt = T(title, 23, null, true); tt.TextAlignment = TextAlignment.Center; p.Children.Add(tt);
            TextBlock td = T(description, 15, Muted); td.TextAlignment = TextAlignment.Center; td.Margin = new Thickness(0, 12, 0, 18); p.Children.Add(td);
            if (cb != null) { Button b = Btn(action, cb, false, "folder"); b.HorizontalAlignment = HorizontalAlignment.Center; p.Children.Add(b); }
            content.Children.Add(p);
        }

        /// <summary>
        /// The guard keeps in-memory state from overwriting a data file that failed to load.
        /// Storage errors are shown and then rethrown, so handlers written as Save(); Render();
        /// stop at the failed save.
        /// </summary>
        void Save() { if (dataLoadFailed) throw new InvalidOperationException("ไม่บันทึกทับ เพราะอ่านไฟล์ข้อมูลเดิมไม่ได้ตอนเปิดโปรแกรม\nตรวจหรือกู้ไฟล์ Data/store.json (หรือ store.json.bak) แล้วเปิดโปรแกรมใหม่"); try { Storage.Save(dataFile, data); } catch (Exception e) { Alert("บันทึกข้อมูลไม่ได้: " + e.Message + "\nแนะนำแตก ZIP ไปไว้ในโฟลเดอร์ที่เขียนไฟล์ได้"); throw; } }
        /// <summary>
        /// Each call replaces the toast text; messages are not queued.
        /// </summary>
        void Notify(string s) { toast.Text = s; }
        void Alert(string s)
        {
            // The message is recorded before the `uiTesting` return, so tests can read it without
            // a modal box blocking them.
            lastAlert = s;
            if (uiTesting) return;
            MessageBox.Show(this, s, "ObvoRia Store", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        void AddCart(Game g)
        {
            // A game already in the cart is not added twice; the cart dialog opens instead.
            if (MyCart.Contains(g.Id)) { Notify("เกมนี้อยู่ในตะกร้าแล้ว"); ShowCart(); return; }
            MyCart.Add(g.Id); Save(); Render(); Notify("เพิ่ม " + g.Title + " ลงตะกร้าแล้ว");
        }

        /// <summary>
        /// Plays a game. A store game first gets a play ticket from the server, which refuses a
        /// non-member; the ticket goes to the game on its command line. The start is recorded in
        /// LastPlayed, and a store game is followed for the live panel.
        /// </summary>
        async void Launch(Game g)
        {
            // A missing executable stops the launch before any server call is made.
            string exe = FullFile(g.Executable);
            if (!File.Exists(exe)) { Alert("ยังไม่พบไฟล์เกม — ดาวน์โหลด/ติดตั้งจากรายการดาวน์โหลดก่อน"); return; }
            bool store = ServerGame(g);
            string args = "";
            if (store)
            {
                // The session and downloads are copied into locals so the background task uses the
                // instances current at click time, even if the fields change during the await.
                AuthSession s = user.Session; var ds = downloads;
                // The ticket request runs on the thread pool. A "not_member" refusal leads to the
                // subscribe prompt, other server refusals show their own message, and any other
                // failure gets a generic prefix.
                try { args = Membership.TicketArg + await System.Threading.Tasks.Task.Run(() => ds.PlayTicket(s, g.Id)); }
                catch (AuthException ax) when (ax.Code == "not_member") { AskSubscribe(ax.Message); return; }
                catch (AuthException ax) { Alert(ax.Message); return; }
                catch (Exception ex) { Alert("เปิดเกมไม่สำเร็จ: " + ex.Message); return; }
            }
            // The working directory is the executable's folder, so a game that opens files by
            // relative path finds them next to itself.
            try { startProcess(new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(exe)) }); }
            catch (Exception ex) { Alert("เปิดเกมไม่สำเร็จ — ตรวจว่าเครื่องมีไฟล์เกมครบ และลองดาวน์โหลดใหม่: " + ex.Message); return; }
            // LastPlayed is written only after the process started, in the round-trip "o" format.
            g.LastPlayed = DateTime.Now.ToString("o");
            Save();
            Notify("เริ่มเปิด " + g.Title);
            // Only store games are watched for the live panel.
            if (store) StartLiveWatch(g, exe);
        }

        /// <summary>กล่องข้อความมาตรฐาน</summary>
        Window Dialog(string title, int width, int height)
        {
            // Dialogs are owned by the main window, centered on it and kept off the taskbar.
            // Callers set Content and then call ShowDialog.
            return new Window { Title = title, Width = width, Height = height, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = B("#171717"), Foreground = White, FontFamily = FontFamily, FontSize = 15, ResizeMode = ResizeMode.CanResize, ShowInTaskbar = false };
        }

        /// <summary>
        /// Adds a label and a text box to `parent` and returns the box for reading later. A null
        /// value shows as empty, and multiline boxes get a fixed height of 75.
        /// </summary>
        TextBox Input(StackPanel parent, string label, string value, bool multiline = false)
        {
            TextBlock l = T(label, 14, Muted);
            l.Margin = new Thickness(0, 10, 0, 6);
            parent.Children.Add(l);
            TextBox t = new TextBox
            {
                Text = value ?? "",
                Background = B("#292929"),
                Foreground = White,
                BorderBrush = B("#555"),
                Padding = new Thickness(10),
                MinHeight = 40,
                AcceptsReturn = multiline,
                TextWrapping = TextWrapping.Wrap
            };
            if (multiline) t.Height = 75;
            parent.Children.Add(t);
            return t;
        }

        string Pick(string filter, string title)
        {
            OpenFileDialog d = new OpenFileDialog { Filter = filter, Title = title };
            // Returns null when the user cancels, which callers treat as "no choice".
            return d.ShowDialog(this) == true ? d.FileName : null;
        }

        void ChooseFile(StackPanel p, string label, TextBox box, string filter)
        {
            // The button only fills the text box, and cancelling leaves its text unchanged. The
            // button label is also the file dialog's title.
            Button choose = Btn(label, delegate { string f = Pick(filter, label); if (f != null) box.Text = f; }, false, "folder");
            choose.Margin = new Thickness(0, 6, 0, 0);
            choose.HorizontalAlignment = HorizontalAlignment.Right;
            p.Children.Add(choose);
        }

        void EditGame(Game original)
        {
            if (!user.CanManageCatalog) { Alert("เฉพาะบัญชีแอดมินของร้านที่เพิ่มหรือแก้ไขรายการเกมได้"); return; }
            Window w = Dialog(original == null ? "เพิ่มเกมของร้าน" : "แก้ไขข้อมูลเกม", 620, 800);
            // Hidden scrollbars still let the tall form scroll with the wheel; the bar is just not
            // drawn.
            var sv = new ScrollViewer { Content = null, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden };
            StackPanel p = new StackPanel { Margin = new Thickness(24) };
            sv.Content = p;
            w.Content = sv;
            p.Children.Add(T(original == null ? "เพิ่มเกมของร้าน" : "แก้ไขข้อมูลเกม", 25, null, true));
            TextBox title = Input(p, "ชื่อเกม *", original == null ? "" : original.Title);
            TextBox category = Input(p, "หมวดหมู่", original == null ? "ทั่วไป" : original.Category);
            // The price is shown in the invariant culture, matching how the save handler parses
            // it, so an unchanged value round-trips.
            TextBox price = Input(p, "ราคา (บาท)", original == null ? "0" : original.Price.ToString(System.Globalization.CultureInfo.InvariantCulture));
            TextBox desc = Input(p, "คำอธิบาย", original == null ? "" : original.Description, true);
            TextBox cover = Input(p, "ไฟล์ภาพปก", original == null ? "" : original.Cover);
            ChooseFile(p, "เลือกภาพปก", cover, "Images|*.png;*.jpg;*.jpeg;*.bmp");
            TextBox banner = Input(p, "ไฟล์ภาพแบนเนอร์ (ไม่จำเป็น)", original == null ? "" : original.Banner);
            ChooseFile(p, "เลือกแบนเนอร์", banner, "Images|*.png;*.jpg;*.jpeg;*.bmp");
            TextBox exe = Input(p, "ไฟล์เปิดเกม .exe (ถ้ามี จะปรากฏในคลังเกม)", original == null ? "" : original.Executable);
            ChooseFile(p, "เลือกไฟล์เกม", exe, "Windows application|*.exe");
            StackPanel act = Row(); act.Margin = new Thickness(0, 24, 0, 0);
            Button save = Btn("บันทึกเกม", delegate
            {
                // All checks run before the game is touched. For example "1,234.50" parses as
                // 1234.50 under NumberStyles.Number, while "-1" or "abc" is refused.
                decimal pr; if (!decimal.TryParse(price.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out pr) || pr < 0) { Alert("ราคาต้องเป็นตัวเลขมากกว่าหรือเท่ากับ 0"); return; }
                if (string.IsNullOrWhiteSpace(title.Text)) { Alert("ต้องระบุชื่อเกม"); return; }
                // A new game gets a 32-character hex Guid as its Id. An edit works on the original
                // object in place.
                Game g = original ?? new Game { Id = Guid.NewGuid().ToString("N") };
                // A game whose Id ends in "-updated" is refused with a message and left unchanged.
                if (g.Id.EndsWith("-updated", StringComparison.OrdinalIgnoreCase))
                {
                    Alert("มีเกมหนึ่งเกมได้เพียงหนึ่งรายการ — บันทึกการแก้ไขในรายการเดิม");
                    return;
                }
                // The images are copied before any field is assigned, so a cover or banner that
                // cannot be copied leaves the game unchanged.
                string coverFile, bannerFile;
                try { coverFile = CopyMedia(cover.Text); bannerFile = CopyMedia(banner.Text); }
                catch (Exception ex) { Alert("คัดลอกไฟล์ภาพไม่ได้: " + ex.Message); return; }
                g.Title = title.Text.Trim(); g.Price = pr; g.Category = category.Text.Trim();
                // The executable is stored as an absolute path and is not copied, unlike the
                // images; an empty box stays empty.
                g.Description = desc.Text.Trim(); g.Cover = coverFile; g.Banner = bannerFile; g.Executable = exe.Text == "" ? "" : Path.GetFullPath(exe.Text);
                // Only a new game is appended, because an edited one is already in the list.
                if (original == null) data.Games.Add(g);
                Save(); Render(); w.Close(); Notify("บันทึกข้อมูลเกมแล้ว");
            }, true, "check");
            act.Children.Add(save);
            if (original != null)
            {
                // Delete is offered only when editing an existing game and asks for confirmation
                // first.
                Button delete = Btn("ลบรายการ", delegate
                {
                    if (MessageBox.Show(w, "ลบเกมนี้ออกจากรายการของร้านในเครื่องนี้?", "ยืนยัน", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
                    // RemoveGame drops the game from the list, the guest cart and every account's
                    // cart and favourites, so nothing is left pointing at the deleted game.
                    data.RemoveGame(original); Save(); Render(); w.Close();
                }); delete.Margin = new Thickness(12, 0, 0, 0); act.Children.Add(delete);
            }
            p.Children.Add(act);
            w.ShowDialog();
        }

        /// <summary>
        /// Returns "" for a blank path. Otherwise it returns a path relative to the app folder
        /// inside Data/Media, copying the file there unless it is already in that folder.
        /// </summary>
        string CopyMedia(string f)
        {
            if (string.IsNullOrWhiteSpace(f)) return "";
            string src = Path.GetFullPath(FullFile(f));
            string mediaDir = Path.Combine(baseDir, "Data", "Media");
            Directory.CreateDirectory(mediaDir);
            // The separator in the prefix check keeps a sibling folder such as Data/MediaOld from
            // counting as the media folder. Files already inside are reused without copying.
            if (src.StartsWith(mediaDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return Path.Combine("Data", "Media", Path.GetFileName(src));
            // A fresh Guid name with the original extension avoids clashes, so choosing the same
            // picture twice makes two copies. File.Copy throws for a missing source, and callers
            // catch that.
            string name = Guid.NewGuid().ToString("N") + Path.GetExtension(src);
            string dest = Path.Combine(mediaDir, name);
            File.Copy(src, dest);
            return Path.Combine("Data", "Media", name);
        }

        void ImportCatalog()
        {
            // The permission check runs before the file picker is shown.
            if (!user.CanManageCatalog) { Alert("เฉพาะบัญชีแอดมินของร้านที่นำเข้ารายการเกมได้"); return; }
            string f = Pick("Game catalog JSON|*.json", "นำเข้ารายการเกม");
            if (f == null) return;
            var list = Storage.Import(f);
            // An empty import changes nothing and saves nothing.
            if (list.Count == 0) { Alert("ไฟล์ไม่มีรายการเกม"); return; }
            // The set starts with the existing Ids and grows with each imported game. So two
            // imported games both with Id "x" keep "x" on the first and get a new Guid on the
            // second.
            HashSet<string> ids = new HashSet<string>(data.Games.Select(g => g.Id));
            foreach (Game g in list)
            {
                if (ids.Contains(g.Id)) g.Id = Guid.NewGuid().ToString("N");
                // Only images that exist as files are copied into Data/Media; other paths are kept
                // as given.
                if (File.Exists(g.Cover)) g.Cover = CopyMedia(g.Cover);
                if (File.Exists(g.Banner)) g.Banner = CopyMedia(g.Banner);
                ids.Add(g.Id);
            }
            // The list is appended only after every Id is resolved, so the catalog never holds a
            // clashing Id.
            data.Games.AddRange(list);
            Save(); Render(); Notify("นำเข้า " + list.Count + " เกมแล้ว");
        }

        void ExportCatalog()
        {
            var d = new SaveFileDialog { Filter = "JSON|*.json", FileName = "obvoria-catalog.json" };
            if (d.ShowDialog(this) == true)
            {
                // The serialize and deserialize round trip makes a deep copy, so turning paths
                // into full paths does not change the live catalog.
                var clone = Storage.Json.Deserialize<List<Game>>(Storage.Json.Serialize(data.Games));
                foreach (Game g in clone) { g.Cover = FullFile(g.Cover); g.Banner = FullFile(g.Banner); g.Executable = FullFile(g.Executable); }
                // UTF8Encoding(false) writes the JSON without a byte-order mark.
                File.WriteAllText(d.FileName, Storage.Json.Serialize(clone), new System.Text.UTF8Encoding(false));
                Notify("ส่งออกรายการเกมแล้ว");
            }
        }

        /// <summary>
        /// Lists the cart's games with a remove button each and a total at the bottom.
        /// </summary>
        void ShowCart()
        {
            Window w = Dialog("ตะกร้าสินค้า", 600, 600);
            DockPanel dock = new DockPanel { Margin = new Thickness(24) };
            w.Content = dock;
            StackPanel bottom = new StackPanel();
            // The bottom panel is docked before the ScrollViewer is added, so the scrolling list
            // fills only the space left above the total.
            DockPanel.SetDock(bottom, Dock.Bottom);
            dock.Children.Add(bottom);
            StackPanel p = new StackPanel();
            dock.Children.Add(new ScrollViewer { Content = p, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden });
            // The items come from the catalog filtered by cart Ids, so an Id with no matching game
            // is neither listed nor counted in the total.
            List<Game> items = data.Games.Where(g => MyCart.Contains(g.Id)).ToList();
            p.Children.Add(T("ตะกร้าสินค้า (" + items.Count + ")", 26, null, true));
            foreach (Game g in items)
            {
                Grid row = new Grid { Margin = new Thickness(0, 16, 0, 0) };
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                StackPanel info = new StackPanel();
                info.Children.Add(T(g.Title, 18, null, true));
                info.Children.Add(T(Money(g.Price), 16, Orange));
                row.Children.Add(info);
                // The dialog is opened again so its list and total leave the removed game out.
                Button remove = Btn("นำออก", delegate { MyCart.Remove(g.Id); Save(); Render(); w.Close(); ShowCart(); }); Grid.SetColumn(remove, 1); row.Children.Add(remove);
                p.Children.Add(row);
            }
            Rule(bottom);
            // An empty cart shows a total of Money(0).
            bottom.Children.Add(T("รวม " + Money(items.Sum(g => g.Price)), 26, White, true));
            TextBlock note = T("ตะกร้าในเครื่องเท่านั้น ยังไม่มีการชำระเงินหรือมอบสิทธิ์เกม\nต้องเชื่อมบริการร้านค้าจริงก่อนเปิดขาย", 14, Muted); note.Margin = new Thickness(0, 12, 0, 16);
            bottom.Children.Add(note);
            bottom.Children.Add(Btn("ปิดตะกร้า", w.Close));
            w.ShowDialog();
        }

        void Settings()
        {
            content.Children.Add(T("การตั้งค่า", 30, null, true));
            StackPanel p = new StackPanel { MaxWidth = 740, HorizontalAlignment = HorizontalAlignment.Left };
            content.Children.Add(p);
            // Local-only users edit a profile stored in the data file, and other modes get the
            // account settings instead.
            if (user.Mode == AccessMode.LocalOnly)
            {
                TextBox n = Input(p, "ชื่อที่แสดง", data.PlayerName, false), a = Input(p, "ไฟล์รูปโปรไฟล์ผู้ใช้จริง", data.Avatar, false);
                ChooseFile(p, "เลือกรูปของคุณ", a, "Images|*.png;*.jpg;*.jpeg;*.bmp");
                Button b = Btn("บันทึกโปรไฟล์", delegate
                {
                    // A blank name keeps the previous one rather than clearing it.
                    if (!string.IsNullOrWhiteSpace(n.Text)) data.PlayerName = n.Text.Trim();
                    string profile = FullFile(a.Text);
                    // The avatar keeps the chosen full path without copying, and a path that
                    // doesn't exist clears it.
                    if (File.Exists(profile)) data.Avatar = profile; else data.Avatar = "";
                    Save(); Rebuild(); Notify("บันทึกโปรไฟล์แล้ว");
                }, true);
                b.Margin = new Thickness(0, 18, 0, 0); b.HorizontalAlignment = HorizontalAlignment.Left; p.Children.Add(b);
                TextBlock local = T("ยังไม่ได้ตั้งค่าบัญชีออนไลน์ — ใช้โปรไฟล์ในเครื่องแบบเดิม\nตั้งค่าเซิร์ฟเวอร์บัญชีได้ตามคู่มือ Online/SETUP-SUPABASE-th.txt", 14, Muted);
                local.Margin = new Thickness(0, 14, 0, 0); p.Children.Add(local);
            }
            else AccountSettings(p);

            if (user.CanManageCatalog)
            {
                Rule(p);
                p.Children.Add(T("จัดการรายการเกม", 23, null, true));
                // Each pair is a button label and its action. The data-folder action creates the
                // folder first so Explorer opens an existing path.
                foreach (KeyValuePair<string, Action> x in new[] { new KeyValuePair<string, Action>("นำเข้ารายการเกม JSON", ImportCatalog), new KeyValuePair<string, Action>("ส่งออกรายการเกม JSON", ExportCatalog), new KeyValuePair<string, Action>("เปิดโฟลเดอร์ข้อมูล", delegate { Directory.CreateDirectory(Path.GetDirectoryName(dataFile)); Process.Start("explorer.exe", Path.GetDirectoryName(dataFile)); }) })
                {
                    Button b = Btn(x.Key, x.Value, false, "folder");
                    b.Margin = new Thickness(0, 12, 0, 0);
                    b.HorizontalAlignment = HorizontalAlignment.Left;
                    p.Children.Add(b);
                }
            }
            Rule(p);
            p.Children.Add(T("ObvoRia Store 1.5.0 • บัญชี ดาวน์โหลด และสมาชิกรายเดือน", 20, Orange, true));
            // The update check reports through a callback, and an empty message shows the normal
            // status text instead.
            Button checkUpdate = Btn("ตรวจหาอัปเดตโปรแกรม", delegate { LauncherUpdateUi.CheckNow(m => Notify(m == "" ? StatusText() : m)); }, false, "refresh");
            checkUpdate.Margin = new Thickness(0, 12, 0, 14); checkUpdate.HorizontalAlignment = HorizontalAlignment.Left; p.Children.Add(checkUpdate);
            p.Children.Add(T("เชื่อมออนไลน์: เข้าสู่ระบบ/โปรไฟล์บัญชี ดาวน์โหลด/อัปเดตเกม และสมาชิกรายเดือน (ชำระด้วยพร้อมเพย์ ตรวจยอดโดยเซิร์ฟเวอร์)\nสมาชิกดาวน์โหลดและเล่นได้ทุกเกม • เกมจากร้านตรวจสิทธิ์กับเซิร์ฟเวอร์ทุกครั้งที่เปิด จึงต้องออนไลน์\nตอนนี้ขายเฉพาะสมาชิก (รายเดือน/รายปี) ไม่ขายเกมแยก • ยังไม่มีระบบเพื่อน\nรายการเกม รายการโปรด และรูปโปรไฟล์เก็บในเครื่องนี้ สำรองโฟลเดอร์ Data เพื่อเก็บข้อมูลของคุณ", 15, Muted));
        }
    }
}
