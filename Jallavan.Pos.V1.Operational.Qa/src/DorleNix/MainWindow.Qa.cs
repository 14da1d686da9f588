/*
 * Keeps a set of QA catalogue edits in the package file and applies them to the in-memory
 * products. The edits cover added groups, group renames, per-product details and pack or crate
 * barcodes. Renames are stored as an ordered list and replayed through ResolveQaGroup, so each
 * group list is rebuilt from catalogue groups, added groups and live product categories.
 * EditQaGroup and the editor callback save through SaveQaEdits before they update products,
 * categories or the package index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Jallavan.QaCheckout;

namespace DorleNix;

public partial class MainWindow
{
    /// <summary>
    /// Runs at most once per edit set, guarded by IllatszerRecovered. When the stored renames turn
    /// "1 - Illatszer" into "illatszer", it adds a further rename to "illatszar" and moves added
    /// groups and matching details to that name.
    /// </summary>
    void RecoverQaIllatszerGroup()
    {
        if (qaEdits.IllatszerRecovered || !(qaEdits.GroupRenames ?? []).Any(rename =>
                rename.Key == "1 - Illatszer" && rename.Value.Equals("illatszer", StringComparison.OrdinalIgnoreCase)))
            return;
        var renames = qaEdits.GroupRenames!;
        // The whole rename chain is resolved, so a later rename such as "illatszer" to "Drogéria"
        // makes the result differ, and the recovery is skipped.
        var group = ResolveQaGroup("1 - Illatszer", renames);
        if (!group.Equals("illatszer", StringComparison.OrdinalIgnoreCase)) return;
        qaEdits = qaEdits with
        {
            IllatszerRecovered = true,
            GroupRenames = [.. renames, new KeyValuePair<string, string>(group, "illatszar")],
            Groups = qaEdits.Groups.Select(name => name == group ? "illatszar" : name).ToArray(),
            Details = qaEdits.Details.Select(item => _byEan.TryGetValue(item.Ean, out var product) &&
                product.Category == "1 - Illatszer" && (string.IsNullOrWhiteSpace(item.Category) || item.Category == "1 - Illatszer") ||
                item.Category.Equals(group, StringComparison.OrdinalIgnoreCase)
                    ? item with { Category = "illatszar" } : item).ToArray()
        };
        SaveQaEdits(qaEdits);
    }

    /// <summary>
    /// Renames apply in list order, and each match feeds the next. So A→B then B→C resolves A to C,
    /// while the reverse order leaves B.
    /// </summary>
    static string ResolveQaGroup(string name, IEnumerable<KeyValuePair<string, string>> renames)
    { foreach (var rename in renames) if (name.Equals(rename.Key, StringComparison.OrdinalIgnoreCase)) name = rename.Value; return name; }

    /// <summary>
    /// Catalogue groups come first, after renaming, then added groups, then categories of undeleted
    /// products. Blank names are dropped, and names that differ only in case keep their first
    /// spelling.
    /// </summary>
    string[] QaGroups() => Jallavan.M2.JalnoVexCatalogueQa.Groups.Values.Select(name => ResolveQaGroup(name, qaEdits.GroupRenames ?? [])).Concat(qaEdits.Groups).Concat(_products.Where(product => !product.IsDeleted).Select(product => product.Category))
        .Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    void SaveQaEdits(QaCatalogueEdits edits)
    {
        // The temp file is moved over the target, so the file is replaced in one step. qaEdits
        // changes only after the move succeeds, so a failed write leaves the previous state in
        // memory.
        var path = qaPackagePath!; var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(edits));
        File.Move(temp, path, true);
        qaEdits = edits;
    }

    void EditQaGroup(string? oldName, string name)
    {
        if (name == oldName) return;
        // The exact oldName is excluded from this check, so a case-only rename such as "Tea" to
        // "tea" passes. Any other group that matches ignoring case is rejected.
        if (QaGroups().Any(group => group != oldName && group.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Már létezik ilyen nevű termékcsoport.");
        if (oldName is null)
        {
            var groups = qaEdits with { Groups = [.. qaEdits.Groups, name] };
            SaveQaEdits(groups);
            return;
        }
        var rename = new KeyValuePair<string, string>(oldName, name);
        // The rename is appended rather than replacing earlier entries, so ResolveQaGroup can
        // carry catalogue groups through older renames to the new name.
        var edits = qaEdits with
        {
            Groups = qaEdits.Groups.Where(group => !group.Equals(oldName, StringComparison.OrdinalIgnoreCase)).Append(name).ToArray(),
            GroupRenames = [.. qaEdits.GroupRenames ?? [], rename],
            Details = qaEdits.Details.Select(item => item.Category.Equals(oldName, StringComparison.OrdinalIgnoreCase) ? item with { Category = name } : item).ToArray()
        };
        SaveQaEdits(edits);
        // Products, the category list and the selected category change only after the save
        // succeeds.
        ApplyQaGroupRenames([rename]);
        for (var i = 0; i < _categories.Count; i++)
            if (_categories[i].Equals(oldName, StringComparison.OrdinalIgnoreCase)) _categories[i] = name;
        if (_category.Equals(oldName, StringComparison.OrdinalIgnoreCase)) _category = name;
    }

    void ApplyQaGroupRenames(IEnumerable<KeyValuePair<string, string>> renames)
    {
        foreach (var rename in renames)
            foreach (var product in _products.Where(item => item.Category.Equals(rename.Key, StringComparison.OrdinalIgnoreCase)))
                product.Category = rename.Value;
    }

    /// <summary>
    /// Nullable fields keep the product's current value when null. Category, unit and DRS are
    /// always overwritten. With applyStock false, QaSession receives a null stock and the product's
    /// stock stays as it is.
    /// </summary>
    void ApplyQaDetails(QaProductDetails details, bool applyStock = true)
    {
        var product = _byEan[details.Ean];
        var stock = applyStock ? details.Stock : null;
        QaSession.SetJalnoVexQaProduct(details.Ean, details.Drs, details.Name, details.Price, stock);
        product.Name = details.Name ?? product.Name;
        product.Price = details.Price ?? product.Price;
        product.Amount = details.Amount ?? product.Amount;
        product.Stock = stock ?? product.Stock;
        product.WebshopEnabled = details.Webshop ?? product.WebshopEnabled;
        product.ImagePath = details.ImagePath ?? product.ImagePath;
        product.Category = details.Category;
        product.Unit = details.Unit;
        product.HasDrs = details.Drs;
        product.DrsQuantity = details.Drs ? 1 : 0;
    }

    /// <summary>
    /// Checks the whole list and throws on the first bad entry, so a caller gets a complete barcode
    /// index or an exception. The product EAN must be loaded, and the barcode must be 1 to 20
    /// digits and absent from _byEan and _byPackageEan. Quantity must be 2 to 1000, kind must be
    /// pack or crate, and each product may have one package per kind.
    /// </summary>
    Dictionary<string, QaPackage> BuildQaPackageIndex(IEnumerable<QaPackage> packages)
    {
        var index = new Dictionary<string, QaPackage>(StringComparer.OrdinalIgnoreCase);
        var assigned = new HashSet<(string Product, string Kind)>();
        foreach (var package in packages)
            if (!_byEan.ContainsKey(package.ProductEan) || !Regex.IsMatch(package.Barcode, @"\A[0-9]{1,20}\z") || package.Barcode == "00000005000000" ||
                _byEan.ContainsKey(package.Barcode) || _byPackageEan.ContainsKey(package.Barcode) || package.Quantity is < 2 or > 1000 ||
                package.Kind is not ("pack" or "crate") || !assigned.Add((package.ProductEan, package.Kind)) || !index.TryAdd(package.Barcode, package))
                throw new InvalidDataException("Mã lốc/két trùng hoặc không hợp lệ. Nhập mã số riêng và số lượng từ 2 đến 1000.");
        return index;
    }

    /// <summary>
    /// A package barcode is mapped to its product EAN first. The method returns false when neither
    /// a package nor a product matches.
    /// </summary>
    bool TryOpenQaProduct(string barcode)
    {
        var candidate = barcode.Trim();
        if (qaPackages.TryGetValue(candidate, out var package)) candidate = package.ProductEan;
        if (!_byEan.TryGetValue(candidate, out var product)) return false;
        OpenQaPackageEditor(product);
        return true;
    }

    /// <summary>
    /// The editor callback finishes every check and builds the new package index before saving. So
    /// a thrown InvalidDataException leaves the stored edits, the index and the product unchanged.
    /// </summary>
    async void OpenQaPackageEditor(Product product)
    {
        var package = qaPackages.Values.FirstOrDefault(package => package.ProductEan == product.Ean && package.Kind == "pack");
        var groups = QaGroups();
        var editor = new ProductEditorWindow(product, false, groups, new PosUser { Role = "manager" });
        editor.Owner = this;
        editor.ConfigureQaPackages(package?.Barcode, package?.Quantity, groups, edit =>
        {
            if (string.IsNullOrWhiteSpace(edit.Category) || string.IsNullOrWhiteSpace(edit.Unit)) throw new InvalidDataException("Chọn nhóm hàng và đơn vị trước khi lưu.");
            var priceChanged = edit.Price != product.Price; var stockChanged = edit.Stock != product.Stock;
            if (priceChanged && (_cart.Any(line => line.Ean == product.Ean) || _held.Any(cart => cart.Lines.Any(line => line.Ean == product.Ean))))
                throw new InvalidDataException("Bỏ mặt hàng khỏi giỏ hiện tại và giỏ tạm trước khi đổi giá.");
            if ((edit.Drs != product.HasDrs || priceChanged || stockChanged) && QaSession.Store.Pending != 0) throw new InvalidDataException("Chờ đồng bộ các đơn QA đang chờ trước khi đổi giá, tồn kho hoặc DRS.");
            // The existing pack of this product is dropped and rebuilt from the editor, so
            // clearing the pack code removes the pack.
            var packages = qaPackages.Values.Where(package => package.ProductEan != product.Ean || package.Kind != "pack").ToList();
            if (!string.IsNullOrWhiteSpace(edit.PackCode))
            {
                if (!int.TryParse(edit.PackQuantity, out var packQuantity)) throw new InvalidDataException("Nhập số lượng nguyên cho mã lốc.");
                packages.Add(new QaPackage(product.Ean, edit.PackCode.Trim(), packQuantity, "pack")); }
            var index = BuildQaPackageIndex(packages);
            var existing = qaEdits.Details.FirstOrDefault(item => item.Ean == product.Ean);
            // When the stock is unchanged, the previously saved stock override is kept rather than
            // the editor's value.
            var details = new QaProductDetails(product.Ean, edit.Category, edit.Unit, edit.Drs, edit.Name, edit.Price, edit.Amount, stockChanged ? edit.Stock : existing?.Stock, edit.Webshop, edit.ImagePath);
            SaveQaEdits(qaEdits with { Packages = [.. packages], Details = [.. qaEdits.Details.Where(item => item.Ean != product.Ean), details] });
            // applyStock follows stockChanged, so an unchanged stock is not pushed to QaSession.
            qaPackages = index; ApplyQaDetails(details, stockChanged); UpdateDrsLine(); RefreshTotals();
        });
        await ShowRetainedEditorAsync(editor);
    }
}
