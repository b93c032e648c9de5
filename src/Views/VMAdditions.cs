namespace EzanVakti.Views;
