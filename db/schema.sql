-- Database schema of the prepayment (deposit) business layer, for Microsoft SQL Server.
-- Every table and column that the library's SQL names, the counter, parameter and receipt-book
-- tables of its helpers, dbo.fGetPatPrepay, and seed rows for one sample hospital.

-- Patients and their stays
CREATE TABLE Pat_Master_Info (
    PatientID varchar(20) NOT NULL,
    HospitalID varchar(20) NOT NULL,
    Name nvarchar(50) NULL,
    Sex nvarchar(10) NULL,
    Birthday datetime NULL,
    FeeType nvarchar(20) NULL,
    InpNo varchar(20) NULL,
    Native varchar(20) NULL,
    CertificateClass nvarchar(20) NULL,
    CertificateNo varchar(50) NULL
)
GO
CREATE TABLE Pat_Extension_Info (
    PatientID varchar(20) NOT NULL,
    HospitalID varchar(20) NOT NULL,
    Organization nvarchar(100) NULL
)
GO
CREATE TABLE Pat_In_Hospital (
    PatientID varchar(20) NOT NULL,
    AdmissionID int NOT NULL,
    HospitalID varchar(20) NOT NULL,
    Dept varchar(20) NULL,
    Ward varchar(20) NULL,
    RoomBedNo varchar(20) NULL,
    AdmissionDate datetime NULL,
    Fee decimal(18,2) NULL DEFAULT 0,
    Cost decimal(18,2) NULL DEFAULT 0,
    Prepayment decimal(18,2) NULL DEFAULT 0,
    PrepaymentLow decimal(18,2) NULL DEFAULT 0,
    SettleFlag smallint NOT NULL DEFAULT 0
)
GO
CREATE TABLE Pat_Admission_Info (
    PatientID varchar(20) NOT NULL,
    AdmissionID int NOT NULL,
    HospitalID varchar(20) NOT NULL,
    Fee decimal(18,2) NULL
)
GO
CREATE TABLE Pat_Cost_Detail (
    PatientID varchar(20) NOT NULL,
    HospitalID varchar(20) NOT NULL,
    Cost decimal(18,2) NULL,
    Fee decimal(18,2) NULL,
    InvoiceNo varchar(20) NULL
)
GO
CREATE TABLE Pat_Cost_Settle_Master (
    InvoiceNo varchar(20) NOT NULL,
    HospitalID varchar(20) NOT NULL,
    Payment decimal(18,2) NULL,
    SettleDate datetime NULL,
    OperatorNo varchar(20) NULL
)
GO

-- Deposits and deductions
CREATE TABLE Prepay_List (
    InvoiceNo varchar(20) NOT NULL,
    Cost decimal(18,2) NULL,
    PaymentType nvarchar(20) NULL,
    Bank nvarchar(50) NULL,
    CheckNo varchar(50) NULL,
    HandleType smallint NULL,
    PrintFlag smallint NULL DEFAULT 0,
    HandleDate datetime NULL,
    OperatorNo varchar(20) NULL,
    SettleDate datetime NULL,
    SettleOperNo varchar(20) NULL,
    ReturnInvoiceNo varchar(20) NULL,
    PatInvoiceNo varchar(20) NULL,
    CheckoutNo varchar(20) NULL,
    CheckoutDate datetime NULL,
    PatientID varchar(20) NULL,
    Memo nvarchar(200) NULL,
    HospitalID varchar(20) NOT NULL,
    AdmissionID int NULL,
    AdmissionFlag smallint NULL DEFAULT 0
)
GO
CREATE TABLE Prepay_Deduction (
    PatientID varchar(20) NOT NULL,
    DeductionNo int NOT NULL,
    VisitNo varchar(20) NULL,
    Cost decimal(18,2) NULL,
    Fee decimal(18,2) NULL,
    HandleType smallint NULL,
    DeductionDate datetime NULL,
    OperatorNo varchar(20) NULL,
    RecipeNo int NULL,
    RecipeSubNo int NULL,
    ReturnDeductionNo int NULL,
    SourceFlag smallint NULL,
    SettleDate datetime NULL,
    SettleOperNo varchar(20) NULL,
    InvoiceNo varchar(20) NULL,
    CheckoutNo varchar(20) NULL,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE Prepay_Deduction_Settle_Master (
    InvoiceNo varchar(20) NOT NULL,
    PatientID varchar(20) NULL,
    SettleDate datetime NULL,
    Cost decimal(18,2) NULL,
    Fee decimal(18,2) NULL,
    FeeFlag smallint NULL,
    InvoicePrintFlag smallint NULL DEFAULT 0,
    OperatorNo varchar(20) NULL,
    RefundInvoiceNo varchar(20) NULL,
    CheckoutNo varchar(20) NULL,
    CheckoutDate datetime NULL,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE Prepay_Deduction_Settle_Detail (
    InvoiceNo varchar(20) NOT NULL,
    FeeClassName nvarchar(50) NULL,
    Cost decimal(18,2) NULL,
    Fee decimal(18,2) NULL,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE Prepay_Deduction_Settle_Payment (
    InvoiceNo varchar(20) NOT NULL,
    PaymentType nvarchar(20) NULL,
    PaymentNo int NULL,
    Fee decimal(18,2) NULL,
    RefundedFee decimal(18,2) NULL,
    HospitalID varchar(20) NOT NULL
)
GO

-- Checkouts (shift closes)
CREATE TABLE Prepay_Checkout (
    CheckoutNo varchar(20) NOT NULL,
    CheckoutDate datetime NULL,
    InvoiceNoMin varchar(20) NULL,
    InvoiceNoMax varchar(20) NULL,
    StartTime datetime NULL,
    StopTime datetime NULL,
    InvoiceNum int NULL,
    Cost decimal(18,2) NULL,
    NoInvoiceNum int NULL,
    NoInvoiceCost decimal(18,2) NULL,
    BlankOutNum int NULL,
    RInvoiceNoMin varchar(20) NULL,
    RInvoiceNoMax varchar(20) NULL,
    RStartTime datetime NULL,
    RStopTime datetime NULL,
    RInvoiceNum int NULL,
    RRefundFee decimal(18,2) NULL,
    RNoInvoiceNum int NULL,
    RNoInvoiceCost decimal(18,2) NULL,
    OperatorNo varchar(20) NULL,
    TallyDate datetime NULL,
    TallyOperator varchar(20) NULL,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE Prepay_Checkout_Payment (
    CheckoutNo varchar(20) NOT NULL,
    PaymentType nvarchar(20) NULL,
    Fee decimal(18,2) NULL,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE Prepay_Deduction_Checkout_Master (
    CheckoutNo varchar(20) NOT NULL,
    CheckoutDate datetime NULL,
    InvoiceNoMin varchar(20) NULL,
    InvoiceNoMax varchar(20) NULL,
    StartTime datetime NULL,
    StopTime datetime NULL,
    InvoiceNum int NULL,
    RefundNum int NULL,
    RefundFee decimal(18,2) NULL,
    NoInvoiceNum int NULL,
    NoInvoiceCost decimal(18,2) NULL,
    NoInvoiceFee decimal(18,2) NULL,
    BlankOutNum int NULL,
    Cost decimal(18,2) NULL,
    Fee decimal(18,2) NULL,
    OperatorNo varchar(20) NULL,
    PrepayCheckoutNo varchar(20) NULL,
    TallyDate datetime NULL,
    TallyOperator varchar(20) NULL,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE Prepay_Deduction_Checkout_Detail (
    CheckoutNo varchar(20) NOT NULL,
    AccountantClass varchar(20) NULL,
    Cost decimal(18,2) NULL,
    Fee decimal(18,2) NULL,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE Prepay_Deduction_Checkout_Payment (
    CheckoutNo varchar(20) NOT NULL,
    PaymentType nvarchar(20) NULL,
    Fee decimal(18,2) NULL,
    HospitalID varchar(20) NOT NULL
)
GO

-- Outpatient bills
CREATE TABLE oBill_Master (
    oBillID varchar(20) NOT NULL,
    PatientID varchar(20) NULL,
    Name nvarchar(50) NULL,
    Sex nvarchar(10) NULL,
    FeeType nvarchar(20) NULL,
    Birthday datetime NULL,
    FeeDate datetime NULL,
    OperatorNo varchar(20) NULL,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE oBill_Invoice (
    oBillID varchar(20) NOT NULL,
    InvoiceNo varchar(20) NULL,
    Cost decimal(18,2) NULL,
    Fee decimal(18,2) NULL,
    FeeFlag smallint NULL,
    InvoicePrintFlag smallint NULL DEFAULT 0,
    CostSourceFlag smallint NULL,
    RefundoBillID varchar(20) NULL,
    RefundInvoiceNo varchar(20) NULL,
    CheckoutNo varchar(20) NULL,
    CheckoutDate datetime NULL,
    PrnCheckoutNo varchar(20) NULL,
    PrnCheckoutDate datetime NULL,
    PrnOperatorNo varchar(20) NULL,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE oBill_Payment (
    oBillID varchar(20) NOT NULL,
    PaymentType nvarchar(20) NULL,
    PaymentNo int NULL,
    Fee decimal(18,2) NULL,
    RefundFee decimal(18,2) NULL DEFAULT 0,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE oBill_Recipe_Master (
    VisitNo varchar(20) NOT NULL,
    RecipeNo int NOT NULL,
    VisitDate datetime NULL,
    PatientID varchar(20) NULL,
    OrderDept varchar(20) NULL,
    OrderDoctor varchar(20) NULL,
    ItemSet int NULL,
    oBillID varchar(20) NULL,
    InvoiceNo varchar(20) NULL,
    ApplyClass smallint NULL,
    ApplyNo varchar(20) NULL,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE oBill_Recipe_Detail (
    VisitNo varchar(20) NOT NULL,
    RecipeNo int NOT NULL,
    No int NOT NULL,
    PriceClass varchar(20) NULL,
    PriceCode varchar(20) NULL,
    PriceName nvarchar(100) NULL,
    PriceSpec nvarchar(50) NULL,
    Unit nvarchar(20) NULL,
    PerformDept varchar(20) NULL,
    Price decimal(18,4) NULL,
    Amount decimal(18,2) NULL,
    ItemSet int NULL,
    Cost decimal(18,2) NULL,
    Fee decimal(18,2) NULL,
    InvoiceClass nvarchar(20) NULL,
    oBillID varchar(20) NULL,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE oBill_Recipe_Master_Temp (
    VisitNo varchar(20) NOT NULL,
    RecipeNo int NOT NULL,
    VisitDate datetime NULL,
    PatientID varchar(20) NULL,
    Name nvarchar(50) NULL,
    Sex nvarchar(10) NULL,
    FeeType nvarchar(20) NULL,
    OrderDept varchar(20) NULL,
    OrderDoctor varchar(20) NULL,
    ItemSet int NULL,
    InpFlag smallint NULL,
    SourceFlag smallint NULL,
    OperatorNo varchar(20) NULL,
    ApplyNo varchar(20) NULL,
    ApplyClass smallint NULL,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE oBill_Recipe_Detail_Temp (
    VisitNo varchar(20) NOT NULL,
    RecipeNo int NOT NULL,
    No int NOT NULL,
    PriceClass varchar(20) NULL,
    PriceCode varchar(20) NULL,
    PriceName nvarchar(100) NULL,
    PriceSpec nvarchar(50) NULL,
    Unit nvarchar(20) NULL,
    PerformDept varchar(20) NULL,
    Price decimal(18,4) NULL,
    Amount decimal(18,2) NULL,
    ItemSet int NULL,
    Cost decimal(18,2) NULL,
    Fee decimal(18,2) NULL,
    InvoiceClass nvarchar(20) NULL,
    HospitalID varchar(20) NOT NULL
)
GO

-- Orders, drugs, exams and lab tests of a visit
CREATE TABLE oDoct_Order (
    VisitNo varchar(20) NOT NULL,
    RecipeNo int NULL,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE oDoct_Fee_Detail (
    VisitNo varchar(20) NOT NULL,
    RecipeNo int NULL,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE oDoct_Diag (
    VisitNo varchar(20) NOT NULL,
    DiagNo int NULL,
    DiagCode varchar(20) NULL,
    DiagDesc nvarchar(100) NULL,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE Exam_Apply (
    ExamNo varchar(20) NOT NULL,
    PatientID varchar(20) NULL,
    AdmissionID int NULL,
    VisitNo varchar(20) NULL,
    RecipeNo int NULL,
    ResultFlag smallint NULL DEFAULT 0,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE Lis_Apply (
    LisNo varchar(20) NOT NULL,
    PatientID varchar(20) NULL,
    AdmissionID int NULL,
    VisitNo varchar(20) NULL,
    RecipeNo int NULL,
    ResultFlag smallint NULL DEFAULT 0,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE Drug_Recipe_Master (
    VisitNo varchar(20) NOT NULL,
    RecipeNo int NOT NULL,
    StockDept varchar(20) NULL,
    Cost decimal(18,2) NULL,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE Drug_Recipe_Master_Temp (
    VisitNo varchar(20) NOT NULL,
    RecipeNo int NOT NULL,
    StockDept varchar(20) NULL,
    Cost decimal(18,2) NULL,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE Drug_ReRecipe_Master (
    VisitNo varchar(20) NOT NULL,
    RecipeNo int NOT NULL,
    Cost decimal(18,2) NULL,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE Drug_Recipe_Detail (
    VisitNo varchar(20) NOT NULL,
    RecipeNo int NOT NULL,
    No int NOT NULL,
    DrugCode varchar(20) NULL,
    DrugName nvarchar(100) NULL,
    DrugSpec nvarchar(50) NULL,
    Unit nvarchar(20) NULL,
    Price decimal(18,4) NULL,
    Amount decimal(18,2) NULL,
    Cost decimal(18,2) NULL,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE Drug_Recipe_Detail_Temp (
    VisitNo varchar(20) NOT NULL,
    RecipeNo int NOT NULL,
    No int NOT NULL,
    DrugCode varchar(20) NULL,
    DrugName nvarchar(100) NULL,
    DrugSpec nvarchar(50) NULL,
    Unit nvarchar(20) NULL,
    Price decimal(18,4) NULL,
    Amount decimal(18,2) NULL,
    Cost decimal(18,2) NULL,
    HospitalID varchar(20) NOT NULL
)
GO

-- Dictionaries
CREATE TABLE G_B_Hospital (
    HospitalID varchar(20) NOT NULL,
    HospitalName nvarchar(100) NULL
)
GO
CREATE TABLE G_B_Worker (
    WorkerID varchar(20) NOT NULL,
    Name nvarchar(50) NULL,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE G_B_Dept (
    DeptID varchar(20) NOT NULL,
    DeptName nvarchar(50) NULL,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE G_S_Area (
    AreaCode varchar(20) NOT NULL,
    AreaName nvarchar(50) NULL
)
GO
CREATE TABLE G_B_Price_Class (
    ClassCode varchar(20) NOT NULL,
    ClassName nvarchar(50) NULL,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE G_B_Accountant_Class (
    ClassCode varchar(20) NOT NULL,
    ClassName nvarchar(50) NULL,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE G_B_Payment_Type (
    PaymentType nvarchar(20) NOT NULL,
    HospitalID varchar(20) NOT NULL
)
GO
CREATE TABLE Price_List (
    Class varchar(20) NOT NULL,
    Code varchar(20) NOT NULL,
    Specification nvarchar(50) NULL,
    Unit nvarchar(20) NULL,
    AccountantClass varchar(20) NULL,
    StartDate datetime NULL,
    StopDate datetime NULL,
    HospitalID varchar(20) NOT NULL
)
GO

-- Helpers: named counters (BLL.GetTempID), module parameters (BLL.Admin.Parameter),
-- operators' receipt books (BLL.Econ.Worker_Info), insurance settlements (AdminBLL.InsInt.Insur_Fee)
CREATE TABLE G_Temp_ID (
    HospitalID varchar(20) NOT NULL,
    IDName varchar(50) NOT NULL,
    CurrentID int NOT NULL DEFAULT 0
)
GO
CREATE TABLE G_Parameter (
    HospitalID varchar(20) NOT NULL,
    ModuleID varchar(20) NOT NULL,
    ParamName nvarchar(50) NOT NULL,
    ParamValue nvarchar(200) NULL
)
GO
CREATE TABLE G_Worker_Invoice (
    HospitalID varchar(20) NOT NULL,
    WorkerID varchar(20) NOT NULL,
    InvoiceType varchar(20) NOT NULL,
    StartNo int NOT NULL,
    EndNo int NOT NULL,
    CurrentNo int NOT NULL
)
GO
CREATE TABLE Insur_oBill (
    InsurType varchar(20) NULL,
    Flag varchar(10) NULL,
    FeeDate datetime NULL,
    OperatorNo varchar(20) NULL,
    Source varchar(20) NULL,
    InsurXml nvarchar(max) NULL,
    PatXml nvarchar(max) NULL,
    RollBackText nvarchar(max) NULL,
    ItemList nvarchar(max) NULL,
    HospitalID varchar(20) NOT NULL
)
GO

-- The patient's usable deposit balance: deposits and refunds (HandleType 1 and 3) of the
-- outpatient side (AdmissionID '0') less its deductions, or of one admission less its fees.
CREATE FUNCTION dbo.fGetPatPrepay(@PatientID varchar(20), @AdmissionID varchar(20), @HospitalID varchar(20))
RETURNS decimal(18,2)
AS
BEGIN
    DECLARE @Prepay decimal(18,2)
    DECLARE @Spent decimal(18,2)
    IF @AdmissionID = '0'
    BEGIN
        SELECT @Prepay = isnull(sum(Cost),0) FROM Prepay_List
            WHERE PatientID=@PatientID AND HospitalID=@HospitalID AND AdmissionFlag=0 AND HandleType<=3
        SELECT @Spent = isnull(sum(Fee),0) FROM Prepay_Deduction
            WHERE PatientID=@PatientID AND HospitalID=@HospitalID AND HandleType<=3
    END
    ELSE
    BEGIN
        SELECT @Prepay = isnull(sum(Cost),0) FROM Prepay_List
            WHERE PatientID=@PatientID AND HospitalID=@HospitalID AND AdmissionFlag=1 AND AdmissionID=@AdmissionID AND HandleType<=3
        SELECT @Spent = isnull(sum(Fee),0) FROM Pat_In_Hospital
            WHERE PatientID=@PatientID AND HospitalID=@HospitalID AND AdmissionID=@AdmissionID
    END
    RETURN @Prepay - @Spent
END
GO

-- Seed rows: one sample hospital with its parameters, an operator with a receipt book, a patient
INSERT INTO G_B_Hospital(HospitalID,HospitalName) VALUES('1001',N'示例医院')
INSERT INTO G_B_Worker(WorkerID,Name,HospitalID) VALUES('0001',N'收款员甲','1001')
INSERT INTO G_Worker_Invoice(HospitalID,WorkerID,InvoiceType,StartNo,EndNo,CurrentNo) VALUES('1001','0001','Prepay',1000,1999,1000)
INSERT INTO G_Parameter(HospitalID,ModuleID,ParamName,ParamValue) VALUES('1001','oBILL',N'门诊收费发票生成原则','0')
INSERT INTO G_Parameter(HospitalID,ModuleID,ParamName,ParamValue) VALUES('1001','PrePay',N'取消结帐天数','-1')
INSERT INTO G_B_Payment_Type(PaymentType,HospitalID) VALUES(N'现金','1001')
INSERT INTO G_B_Payment_Type(PaymentType,HospitalID) VALUES(N'支票','1001')
INSERT INTO Pat_Master_Info(PatientID,HospitalID,Name,Sex,Birthday,FeeType) VALUES('P0001','1001',N'病人甲',N'男','1980-05-01',N'自费')
GO
