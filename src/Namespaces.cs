// Namespaces that some files name in a using line but that hold no type; declared empty so those lines resolve.
namespace FenveTra.Contracts.Billing { }
namespace FenveTra.Contracts.Billing.Stripe { }
namespace FenveTra.Contracts.Hermes { }
namespace FenveTra.Contracts.Inventory { }
namespace FenveTra.Contracts.Platform { }
namespace FenveTra.Contracts.Products { }
namespace FenveTra.Contracts.Quotes { }
namespace FenveTra.Contracts.Users { }
namespace FenveTra.Contracts.Workspaces { }
namespace FenveTra.Contracts.Marketing { }
namespace FenveTra.Contracts.Loyalty { }
namespace FenveTra.Contracts.Analytics { }
namespace FenveTra.Desktop.Properties { }
