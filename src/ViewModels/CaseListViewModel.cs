using System.Runtime.CompilerServices;
using System.Windows;
using IxreNor.Data;
using IxreNor.Entities;
using IxreNor.Helpers;
using IxreNor.Entities.Models;

namespace IxreNor.ViewModels;
