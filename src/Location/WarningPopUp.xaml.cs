/*
 * Code-behind for a compiled XAML popup layout derived from BorderAbsoluteLayout, whose
 * constructor loads its markup.
 */
using System;
using fenravio.Common;
using fenravio.Common.Utilities;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static Xamarin.Forms.Device;


namespace fenravio.Location {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WarningPopUp : BorderAbsoluteLayout ,IDisposable{
        public WarningPopUp (){
            // Builds the elements declared in the XAML, so any named elements stay null until this
            // call has run.
            InitializeComponent();
        }

        public void Dispose (){ 
        }

    }
} 
