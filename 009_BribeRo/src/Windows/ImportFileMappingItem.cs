/*
 * Pairs one imported model file with the CAD it should be linked to and the CADs that may be
 * chosen for it. Only AvailableCads raises PropertyChanged, so a bound list refreshes whenever
 * MultiImportSceneLinkingWindow recomputes it, while changes to MappedCad are not announced.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using ralveto;

namespace BribeRo.Windows
{
    public class ImportFileMappingItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private IEnumerable<MappedCad> _availableCads;
        public readonly vim.Transform_d ParentTransform;

        public ImportFileMappingItem(vim.Rpc.Model model)
        {
            FilePath = model.Path;
            ParentTransform = model.ParentTransform;
            AppId = Utils.GetImporterAppIdByFileName(model.Path);
        }
            
        public vim.HostApp.Id AppId { get; }
        public string FileName => Path.GetFileName(FilePath);
        public string FilePath { get; }
        public MappedCad MappedCad { get; set; }

        /// <summary>
        /// Raises PropertyChanged on every set, even when the same list is assigned again.
        /// </summary>
        public IEnumerable<MappedCad> AvailableCads
        {
            get => _availableCads;
            set
            {
                _availableCads = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AvailableCads)));
            }
        }
    }
}
