using System.Runtime.CompilerServices;
using System.Windows;
using IxreNor.Entities;
using IxreNor.Helpers;

namespace IxreNor.ViewModels;
