namespace OneWaySync
{
    /// <summary>
    /// Строка списка в AutoExclusionDialog: папка или маска с пояснением.
    /// </summary>
    public class ExclusionItem
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Mask { get; set; }
        public bool IsRecommended { get; set; }

        // Так элемент выглядит в CheckedListBox.
        public override string ToString() => Name + " — " + Description;
    }
}
