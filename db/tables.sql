-- The program's tables (PostgreSQL) and the rows it needs to start.
create table tbl_master_company (cmp_internalId varchar(10) primary key, cmp_Name text not null);
create table tbl_master_segment (seg_id int primary key, seg_name text not null, seg_exchangeSegmentId int not null);
create table tbl_master_user (
    user_id serial primary key,
    user_loginId text not null unique,
    user_password text not null,
    user_lastCompany varchar(10) not null references tbl_master_company,
    user_lastFinYear text not null,
    user_lastSegment int not null references tbl_master_segment,
    user_lastSettNo char(8) not null,          -- settlement number (7) and type (1)
    user_branchHierarchy text not null);       -- comma list of branch ids
create table tbl_master_userPages (up_userId int references tbl_master_user, up_page text, primary key (up_userId, up_page));
create table tbl_master_contact (cnt_internalId varchar(10) primary key, cnt_firstName text not null);

create table tbl_BannedEntityLog (
    log_id serial primary key,
    log_entryDate timestamp not null,
    log_recordsAffected int not null,
    log_panNo text not null);                  -- comma list of the PANs affected

create table Master_Commodity (Commodity_ProductSeriesID varchar(10) primary key, Commodity_Name text not null, Commodity_ExchangeSegmentID int not null);
create table Trans_ComExchangeTrades (
    ComExchangeTrades_ID serial primary key,
    ComExchangeTrades_CompanyID varchar(10) not null,
    ComExchangeTrades_Segment int not null,
    ComExchangeTrades_CustomerID varchar(10) not null references tbl_master_contact,
    ComExchangeTrades_ProductSeriesID varchar(10) not null references Master_Commodity,
    ComExchangeTrades_SettlementNumber char(7) not null,
    ComExchangeTrades_SettlementType char(1) not null,
    ComExchangeTrades_BranchID int not null,
    ComExchangeTrades_TradeDate date not null,
    ComExchangeTrades_Quantity numeric not null,
    ComExchangeTrades_Price numeric not null,
    ComExchangeTrades_Brokerage numeric,
    ComExchangeTrades_ContractNoteNumber text,
    ComExchangeTrades_ModifyUser text);
-- Brokerage in percent of the trade value; the row without a client is the default.
create table Config_Brokerage (brk_companyId varchar(10) not null, brk_segment int not null, brk_customerId varchar(10), brk_rate numeric not null);

create table Master_Scrip (scrip_id varchar(10) primary key, scrip_name text not null, scrip_closeRate numeric not null, scrip_haircut numeric not null);
create table Trans_ClientHolding (
    hld_clientId varchar(10) not null references tbl_master_contact,
    hld_segment int not null,
    hld_companyId varchar(10) not null,
    hld_finYear text not null,
    hld_scripId varchar(10) not null references Master_Scrip,
    hld_quantity numeric not null,
    hld_pendingPurQty numeric not null default 0,
    hld_pendingPurValue numeric not null default 0,
    hld_pendingSaleQty numeric not null default 0,
    hld_pendingSaleValue numeric not null default 0);

create table master_nsdlclients (
    NsdlClients_BenAccountID varchar(16) primary key,
    NsdlClients_BenType varchar(2) not null,
    NsdlClients_BenFirstHolderName text not null,
    NsdlClients_PAN varchar(10),
    NsdlClients_CreateUser text,
    NsdlClients_CreateDateTime timestamp,
    NsdlClients_ModifyUser text,
    NsdlClients_ModifyDateTime timestamp);
create table tbl_master_documentType (dty_id serial primary key, dty_applicableFor text not null, dty_documentType text not null);
create table tbl_master_document (
    doc_id serial primary key,
    doc_contactId text not null,
    doc_documentTypeId int not null references tbl_master_documentType,
    doc_documentName text not null,
    doc_source text not null,
    doc_createUser text,
    doc_createDateTime timestamp);

insert into tbl_master_company values ('COM0000001', 'Demo Broking Ltd');
insert into tbl_master_segment values (1, 'ICEX-COMM', 21);
insert into tbl_master_user (user_loginId, user_password, user_lastCompany, user_lastFinYear, user_lastSegment, user_lastSettNo, user_branchHierarchy)
    values ('admin', 'admin', 'COM0000001', '2026-2027', 1, '2026001N', '1');
insert into tbl_master_userPages values (1, 'management/BannedEntity_History.aspx'), (1, 'management/TradeProcessing.aspx'), (1, 'management/frmImportNsdlClients.aspx');
insert into Config_Brokerage values ('COM0000001', 1, null, 0.05);
insert into tbl_master_documentType (dty_applicableFor, dty_documentType) values ('NSDL Clients', 'Signature');
