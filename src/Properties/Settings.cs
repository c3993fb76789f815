/*
 * Partial settings class whose constructor and setting-changing and settings-saving handlers have
 * empty bodies, so it adds no behavior.
 */
namespace MELRONO.Properties {
    
    
    internal sealed partial class Settings {
        
        public Settings() {
        }
        
        private void SettingChangingEventHandler(object sender, System.Configuration.SettingChangingEventArgs e) {
        }
        
        private void SettingsSavingEventHandler(object sender, System.ComponentModel.CancelEventArgs e) {
        }
    }
}
